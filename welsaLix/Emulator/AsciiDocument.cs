// The ASCII characteristic editor's view models (part 011).
using System;
using bravelia.ASAP2;

namespace welsaLix.Emulator
{
    /// <summary>Editor document of an ASCII characteristic.</summary>
    internal sealed class AsciiDocument : CharacteristicPaneViewModel
    {
        private readonly ViewModelAscii value;

        public AsciiDocument(EmulatorMemoryData ecu, A2LCHARACTERISTIC a2lChar, EmulatorProject.View view) : base(a2lChar, view)
        {
            this.value = new ViewModelAscii(ecu, a2lChar);
        }

        public ViewModelAscii Value => this.value;

        public override void RefreshValues(bool force = false)
        {
            this.value.ReloadValues(force);
        }
    }

    /// <summary>The text of an ASCII characteristic; at most NumberOfElements characters are written.</summary>
    internal sealed class ViewModelAscii : CharacteristicViewModel
    {
        private string text;
        private bool isEditing;

        public ViewModelAscii(EmulatorMemoryData ecu, A2LCHARACTERISTIC a2lChar) : base(ecu, a2lChar)
        {
            this.ReloadValues(false);
        }

        public int MaxLength => this.characteristic.NumberOfElements;

        public string Text
        {
            get => this.text;
            set
            {
                var s = value ?? string.Empty;
                if (s.Length > MaxLength)
                    s = s.Substring(0, MaxLength);
                this.workValue.Value = s;
                this.CommitValue(this.workValue);
                SetValue(nameof(Text), ref this.text, (string)this.workValue.Value);
                OnPropertyChanged(nameof(IsChanged));
            }
        }

        /// <summary>True when the text differs from the reference.</summary>
        public bool IsChanged => this.refValue != null && !string.Equals((string)this.workValue.Value, (string)this.refValue.Value, StringComparison.Ordinal);

        /// <summary>The view puts the keyboard focus on the text box while this is set.</summary>
        public bool IsEditing
        {
            get => this.isEditing;
            set => SetValue(nameof(IsEditing), ref this.isEditing, value);
        }

        internal override void ReloadValues(bool force = false)
        {
            base.ReloadValues(force);
            SetValue(nameof(Text), ref this.text, (string)this.workValue.Value);
            OnPropertyChanged(nameof(IsChanged));
        }

        internal void SetFocus()
        {
            IsEditing = false;
            IsEditing = true;
        }
    }
}
