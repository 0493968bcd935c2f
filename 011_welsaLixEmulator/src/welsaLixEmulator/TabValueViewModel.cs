/*
 * Holds the two single-value pane types and the argument type for the document opened and closed
 * events. Each pane creates its value model from the memory data and characteristic at
 * construction. It then forwards RefreshValues to that model's ReloadValues, passing its flag
 * through.
 */
using System;
using welsaLix.Common;
using welsaLix.Emulator;
using bravelia.Helpers;

internal sealed class TabValueViewModel : CharacteristicPaneViewModel
{
    private readonly ViewModelTab value;

    /// <summary>
    /// The tab model reads the current value and builds its list of choices during construction, so
    /// the pane is filled as soon as it exists.
    /// </summary>
    public TabValueViewModel(EmulatorMemoryData ecu, bravelia.ASAP2.A2LCHARACTERISTIC a2lChar, EmulatorProject.View view) : base(a2lChar, view)
    {
        this.value = new ViewModelTab(ecu, a2lChar);
    }

    public ViewModelTab Value
    {
        get
        {
            return this.value;
        }
    }

    public override void RefreshValues(bool force = false) => this.value.ReloadValues(force);
}

internal sealed class SingleValueViewModel : CharacteristicPaneViewModel
{
    private readonly ViewModelValue value;

    public SingleValueViewModel(EmulatorMemoryData ecu, bravelia.ASAP2.A2LCHARACTERISTIC a2lChar, EmulatorProject.View view) : base(a2lChar, view)
    {
        this.value = new ViewModelValue(ecu, a2lChar);
    }

    public ViewModelValue Value
    {
        get
        {
            return this.value;
        }
    }

    public override void RefreshValues(bool force = false) => this.value.ReloadValues(force);
}

/// <summary>
/// Carries the pane that was opened or closed; the reference is fixed at construction.
/// </summary>
internal sealed class DocumentChangeEventArgs : EventArgs
{
    private readonly CharacteristicPaneViewModel document;

    public CharacteristicPaneViewModel Document
    {
        get
        {
            return this.document;
        }
    }

    internal DocumentChangeEventArgs(CharacteristicPaneViewModel document)
    {
        this.document = document;
    }
}
