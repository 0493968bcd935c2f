/*
 * Models one A2L characteristic as an editable value with limits, unit, display format and step
 * size, and compares a working value against a reference value. ReloadValues reads both values
 * from the project tag's WorkData and RefData. CommitValue and CopyRefToWork write to WorkData,
 * call the host's SendMainCallback and then reread. State, StrChanged, ColorChanged and
 * HasDifference all come from comparing the two values.
 */
using welsaLix.Common;
using welsaLix.Emulator.Properties;
using bravelia.ASAP2;
using bravelia.ASAP2.Values;
using bravelia.Comm;
using bravelia.Helpers;
using System;
using System.Linq;
using System.Windows;

namespace welsaLix.Emulator
{
	internal abstract class CharacteristicViewModel : ViewModelBase
	{
	    protected internal CharacteristicHost host;
		
	    protected internal A2LCHARACTERISTIC characteristic;

	    protected internal ProjectTag projectTag;
		
	    protected internal ICharValue workValue;
		
	    protected internal ICharValue refValue;
		
	    private readonly double increment;

	    public double Minimum
	    {
	        get
	        {
	            return ((A2LCONVERSION_REF)this.characteristic).LowerLimit;
	        }
	    }

	    public double Maximum
	    {
	        get
	        {
	            return ((A2LCONVERSION_REF)this.characteristic).UpperLimit;
	        }
	    }

	    public string Unit
	    {
	        get
	        {
	            return ((A2LCONVERSION_REF)this.characteristic).Unit;
	        }
	    }

	    public string FormatString
	    {
	        get
	        {
	            // A non-negative VarDecimalCount setting overrides the characteristic's own
	            // decimal count. For example, setting -1 with DecimalCount 2 gives "F2", and
	            // setting 4 gives "F4".
	            return $"F{((Settings.Default.VarDecimalCount >= 0) ? Settings.Default.VarDecimalCount : ((A2LCONVERSION_REF)characteristic).DecimalCount)}";
	        }
	    }

	    public double Increment
	    {
	        get
	        {
	            return this.increment;
	        }
	    }

	    public string StrChanged
	    {
	        get
	        {
	            ChangedState changedState = this.State;
	            if (changedState != ChangedState.Down)
	            {
	                if (changedState == ChangedState.Up)
	                {
	                    return "↗";
	                }
	            }
	            else
	            {
	                return "↘";
	            }
	            return string.Empty;
	        }
	    }

	    public System.Windows.Media.Brush ColorChanged
	    {
	        get
	        {
	            // The state is offset by one to form the index, so a comparison result of -1, 0 or
	            // 1 picks brush 0, 1 or 2.
	            return ViewModelBase.DiffBrushes[(int)(this.State + 1)];
	        }
	    }

	    protected internal ChangedState State
	    {
	        get
	        {
	            // Without either value there is nothing to compare, so the state counts as
	            // unchanged.
	            if (this.workValue == null || this.refValue == null)
	            {
	                return ChangedState.NoChange;
	            }
	            // The CompareTo result of work against reference becomes the state. The cast
	            // requires the value to implement IComparable, otherwise it throws.
	            return (ChangedState)((IComparable)this.workValue.Value).CompareTo(this.refValue.Value);
	        }
	    }

	    public CharacteristicViewModel(CharacteristicHost host, A2LCHARACTERISTIC ch)
		{
			this.host = host;
			this.projectTag = (ProjectTag)((A2LNODE)((A2LNODE)ch).getParent<A2LPROJECT>()).Tag;
			this.characteristic = ch;
			CONVERSION_TYPE ct = ((A2LCONVERSION_REF)characteristic).RefCompuMethod.ConversionType;
			// Non-interpolated and verbal tables get the smallest positive double as their step.
			// Other conversions ask the compu method for a step from the limits, decimal count and
			// stored data type.
			if (ct == CONVERSION_TYPE.TAB_NOINTP || ct == CONVERSION_TYPE.TAB_VERB)
				this.increment = double.Epsilon;
			else
				this.increment = ((A2LCONVERSION_REF)characteristic).RefCompuMethod.getMinIncrement(
						((A2LCONVERSION_REF)ch).LowerLimit,
						((A2LCONVERSION_REF)ch).UpperLimit,
						((A2LCONVERSION_REF)ch).DecimalCount,
						((A2LRECORD_LAYOUT_REF)ch).RefRecordLayout.FncValues.DataType);

        }

	    public double ValueForVerb(string txt)
	    {
	        A2LCOMPU_TAB_BASE ctab = ((A2LCONVERSION_REF)characteristic).RefCompuMethod.RefCompuTab;
	        if (ctab is A2LCOMPU_VTAB verbTab)
	        {
	            // Exact text match; the first entry with this verb is used.
	            var verb = verbTab.Verbs.FirstOrDefault(e => e.Value.Equals(txt));
	            return Convert.ToDouble(verb.Key);
	        }
		    else if (ctab is A2LCOMPU_TAB tab)
		    {
			    // txt is parsed with the invariant culture, and the table value nearest to it is
			    // returned. For example, "2.4" against values 2 and 3 gives |2-2.4|=0.4 and
			    // |3-2.4|=0.6, so 2.
			    var range = tab.Values.OrderBy(e => Math.Abs(e.Value - double.Parse(txt, System.Globalization.CultureInfo.InvariantCulture))).FirstOrDefault();
			    return range.Value;
		    }
		    else if (ctab is A2LCOMPU_VTAB_RANGE rg)
		    {
			    // Returns the lower bound of the first range listed for this verb.
			    return rg.Verbs[txt][0].Min;
		    }
		    throw new NotSupportedException(((A2LCONVERSION_REF)characteristic).RefCompuMethod.RefCompuTab.ToString());
	    }

	    internal virtual void ReloadValues(bool force = false)
	    {
	        // Each value is rebuilt only when its data source exists, so a missing source leaves
	        // the previous value in place.
	        if (projectTag.WorkData != null)
	        {
	            workValue = CharacteristicValue.createValue(projectTag.WorkData, (A2LRECORD_LAYOUT_REF)characteristic, default(ValueObjectFormat));
	        }
		    if (projectTag.RefData != null)
	        {
			    refValue = CharacteristicValue.createValue(projectTag.RefData, (A2LRECORD_LAYOUT_REF)characteristic, default(ValueObjectFormat));
            }
        }

	    protected internal void CommitValue(ICharValue newVal)
        {
	        // The new value is written first, then the host is notified, and workValue is then
	        // rebuilt from WorkData instead of taken from newVal.
	        CharacteristicValue.setValue(this.projectTag.WorkData, newVal);
	        this.host.SendMainCallback();
	        this.workValue = CharacteristicValue.createValue(this.projectTag.WorkData, (A2LRECORD_LAYOUT_REF)this.characteristic, default(ValueObjectFormat));
	    }

	    public bool HasDifference()
	    {
	        return (int)this.State != 0;
	    }

	    public void CopyRefToWork()
	    {
	        // Without a reference value there is nothing to copy, and the working data stays
	        // untouched.
	        if (refValue == null)
	        {
	            return;
	        }
	        workValue.Value = refValue.Value;
		    CharacteristicValue.setValue(projectTag.WorkData, workValue);
		    host.SendMainCallback();
		    // Rereads both values from their sources after the write, so State reflects the copied
		    // data.
		    ReloadValues(force: false);
	    }
	}
}
