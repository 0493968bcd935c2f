/*
 * Model behind a value that is picked from a compu table: Text is the entry shown and Items the
 * list offered to choose from. The constructor loads the current value, then fills Items from
 * whichever table the characteristic's compu method references. Setting Text converts the chosen
 * entry back to a number, commits it and shows the text that the committed value produces.
 */
using welsaLix.Common;
using System.Collections.Generic;
using System.Globalization;

namespace welsaLix.Emulator
{
    internal sealed class ViewModelTab : CharacteristicViewModel
    {
        private string text;

        private readonly string[] items;

        public ViewModelTab(EmulatorMemoryData ecu, bravelia.ASAP2.A2LCHARACTERISTIC a2lChar) : base(ecu, a2lChar)
        {
            this.ReloadValues(false);
            this.text = this.workValue.toSingleValue();
            bravelia.ASAP2.A2LCOMPU_VTAB verbTab = this.characteristic.RefCompuMethod.RefCompuTab as bravelia.ASAP2.A2LCOMPU_VTAB;
            if (verbTab != null)
            {
                // A verbal table offers its verb texts, in the order its Verbs collection
                // enumerates its values.
                this.items = new System.Collections.Generic.List<string>(verbTab.Verbs.Values).ToArray();
                return;
            }
            bravelia.ASAP2.A2LCOMPU_TAB valueTab = this.characteristic.RefCompuMethod.RefCompuTab as bravelia.ASAP2.A2LCOMPU_TAB;
            if (valueTab != null)
            {
                // A numeric table offers its output values in the key order of the sorted list,
                // each formatted with the value's decimal count in invariant culture: with 2
                // decimals, 1.5 becomes "1.50".
                SortedList<float, double> values = valueTab.Values;
                List<string> list = new List<string>();
                foreach (double num in values.Values)
                {
                    list.Add(num.ToString("F" + this.workValue.DecimalCount, CultureInfo.InvariantCulture));
                }
                this.items = list.ToArray();
                return;
            }
            // Any other table is cast to a verbal range table, whose verb keys become the items; a
            // table of another kind makes the cast throw.
            bravelia.ASAP2.A2LCOMPU_VTAB_RANGE verbRangeTab = (bravelia.ASAP2.A2LCOMPU_VTAB_RANGE)this.characteristic.RefCompuMethod.RefCompuTab;
            {
                List<string> verbs = new List<string>();
                foreach (string item in verbRangeTab.Verbs.Keys)
                {
                    verbs.Add(item);
                }
                this.items = verbs.ToArray();
            }
        }

        public string Text
        {
            get
            {
                return this.text;
            }
            set
            {
                double num = this.ValueForVerb(value);
                this.workValue.Value = num;
                this.CommitValue(this.workValue);
                // The text is read back from the committed value, so it can differ from the string
                // that was set.
                base.SetValue<string>("Text", ref this.text, this.workValue.toSingleValue(), false);
                this.OnPropertyChanged("Value");
                this.OnPropertyChanged("ValueStr");
            }
        }

        public string[] Items
        {
            get
            {
                return this.items;
            }
        }

        /// <summary>Selects the next entry of the table; false at the last one.</summary>
        internal bool OnUnitIncrement()
        {
            // IndexOf gives -1 when the text is not an item, which selects the first item; an
            // empty list returns false.
            int i = System.Array.IndexOf(this.items, this.text);
            if (i + 1 >= this.items.Length)
                return false;
            this.Text = this.items[i + 1];
            return true;
        }

        internal override void ReloadValues(bool bForce = false)
        {
            base.ReloadValues(bForce);
            base.SetValue<string>("Text", ref this.text, this.workValue.toSingleValue(), true);
        }
    }
}
