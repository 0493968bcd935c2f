/*
 * Model for a plain numeric value: it keeps the number and its formatted text in step with the
 * memory data and writes through CommitValue on every change.
 */
using welsaLix.Common;
using welsaLix.Emulator;

internal sealed class ViewModelValue : CharacteristicViewModel
{
    private double val;

    private string text;

    public ViewModelValue(EmulatorMemoryData ecu, bravelia.ASAP2.A2LCHARACTERISTIC a2lChar) : base(ecu, a2lChar)
    {
        this.ReloadValues(false);
        double num = (double)this.workValue.Value;
        this.val = num;
        this.text = (num.ToString(this.FormatString) ?? "");
    }

    public double Value
    {
        get
        {
            return this.val;
        }
        // Reads the value back after the commit, so val and the text show what the memory holds,
        // which can differ from the value that was set. The text change is announced under the
        // name ValueStr.
        set
        {
            this.workValue.Value = value;
            this.CommitValue(this.workValue);
            double num = (double)this.workValue.Value;
            this.StrValue = (num.ToString(this.FormatString) ?? "");
            base.SetValue<double>("Value", ref this.val, num, false);
            this.OnPropertyChanged("Value");
            this.OnPropertyChanged("ValueStr");
        }
    }

    public string StrValue
    {
        get
        {
            return this.text;
        }
        set
        {
            base.SetValue<string>("ValueStr", ref this.text, value, true);
        }
    }

    /// <summary>Adds one unit (1.0) to the value; refused (false) when the result leaves the limits.</summary>
    internal bool OnUnitIncrement()
    {
        // With Maximum 5, a value of 4 steps to 5, but a value of 5 is refused because 6 exceeds
        // the limit.
        double next = this.val + 1.0;
        if (next < this.Minimum || next > this.Maximum)
            return false;
        this.Value = next;
        return true;
    }
}
