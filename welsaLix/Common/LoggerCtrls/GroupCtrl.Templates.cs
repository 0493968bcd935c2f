// The half of GroupCtrl (welsaLix.Common.LoggerCtrls) the first commit lacks: the gauges the measurement selection starts from.
using System.Collections.Generic;

namespace welsaLix.Common.LoggerCtrls
{
    public sealed partial class GroupCtrl
    {
        /// <summary>The group's gauges, whose elements the selection shows as selected.</summary>
        internal IEnumerable<GaugeBaseCtrl> EnumTemplates() => GetGaugeControls();
    }
}
