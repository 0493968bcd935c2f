// The halves of TVBase and TreeViewMeasData (welsaLix.Common) the first commit lacks: a node's tool tip and applying
// the A2L's preselection to a measurement element.
using System;
using bravelia.ASAP2.WELSALIX;
using bravelia.ASAP2;

namespace welsaLix.Common
{
    internal abstract partial class TVBase
    {
        /// <summary>Name, and the description below it if there is one.</summary>
        protected internal virtual string GetToolTip() =>
            string.IsNullOrEmpty(Description) ? Name : Name + Environment.NewLine + Description;
    }

    internal sealed partial class TreeViewMeasData
    {
        /// <summary>Selects the element if its measurement's WELSALIX_BF_BLOB preselects it.</summary>
        private void checkMeas(TVMeasurement measurement)
        {
            var blob = measurement.Node.getNode<WELSALIX_BF_BLOB>(false);
            if (blob == null || !blob.IsPreselected(measurement.Index))
                return;
            SetMeasurementSelected(measurement, true);
            measurement.OnPropertyChanged(nameof(TVMeasurement.IsChecked));
        }
    }
}
