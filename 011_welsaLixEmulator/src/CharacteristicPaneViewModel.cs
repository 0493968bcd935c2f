/*
 * Abstract pane model for one A2L characteristic shown in an emulator project view. The
 * constructor fills the title, content id, icon and tooltip from the characteristic, and
 * subclasses supply RefreshValues. The comm master is found through the tag on the
 * characteristic's parent project.
 */
using welsaLix.Common;
using welsaLix.Emulator;
using welsaLix.Emulator.Properties;
using bravelia.ASAP2;
using bravelia.ASAP2.Values;
using bravelia.Comm;
using System.Windows;

internal abstract class CharacteristicPaneViewModel : PaneViewModel
{
	private readonly EmulatorProject.View view;

	private readonly A2LCHARACTERISTIC ch;

	public CharacteristicPaneViewModel(A2LCHARACTERISTIC ch, EmulatorProject.View view)
	{
		this.ch = ch;
		// A null view is replaced by a new default View, so View never returns null.
		this.view = view ?? new EmulatorProject.View();
		ContentId = Title = ch.Name;
		IconSource = EmulatorData.GetTypeIcon(ch, 0);
		ToolTip = ch.getDescriptionAndAnnotation(withAnno: false, 3);
	}

    public EmulatorProject.View View
    {
        get
        {
	        return this.view;
        }
    }

	public A2LCHARACTERISTIC Node
	{
		get
		{
			return this.ch;
		}
	}

	public string ToolTip { get; }

	public string Unit
	{
		get
		{
			return ((A2LCONVERSION_REF)Node).Unit;
		}
	}

	public CommMaster Master
	{
		get
		{
			return   (((A2LNODE)((A2LNODE)Node).getParent<A2LPROJECT>()).Tag as ProjectTag)?.Master;
		}
	}

	public bool IsMeasuring { get; internal set; }

	public virtual bool CanEditValues
	{
		get
		{
			return !((A2LRECORD_LAYOUT_REF)Node).isReadOnly();
		}
	}

	public abstract void RefreshValues(bool force = false);

	public virtual void ResetOperatingPoint()
	{
	}

	public override string ToString()
	{
		return ((A2LNODE)Node).Name ?? "";
	}
}
