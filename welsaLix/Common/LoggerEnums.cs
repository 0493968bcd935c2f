// Enums and event data of the logger controls (welsaLix.Common), declared nowhere in the first commit.
// Several spellings of one value stand as aliases: the parts were written against different versions.
using System;
using System.ComponentModel;

namespace welsaLix.Common
{
    /// <summary>How tree nodes are named: short name, long name (description), or both.</summary>
    public enum TreeNameDisplay
    {
        ShortName = 0,
        Short = ShortName,
        LongName = 1,
        Long = LongName,
        Description = LongName,
        ShortnameLongname = 2,
        Short_Long = ShortnameLongname,
        ShortLong = ShortnameLongname,
        NameDescription = ShortnameLongname,
    }

    /// <summary>What changed in a gauge group (GroupCtrl.StateChanged).</summary>
    [Flags]
    public enum GroupState
    {
        None = 0,
        /// <summary>The group has no label (removed group).</summary>
        EmptyName = 1,
        /// <summary>The group has no gauges any more.</summary>
        NoGauges = 2,
        Empty = NoGauges,
        /// <summary>The group was renamed.</summary>
        LabelChanged = 4,
        Renamed = LabelChanged,
        /// <summary>The measurements to log changed.</summary>
        LogSettingsChanged = 8,
        Modified = LogSettingsChanged,
        /// <summary>The group got its first gauges.</summary>
        GaugeAdded = 16,
        Populated = GaugeAdded,
        /// <summary>A gauge's settings (label, decimals, width, alarms) changed.</summary>
        GaugeChanged = 32,
    }

    public enum GaugeType
    {
        Text,
    }

    /// <summary>Comparison of an alarm condition: value (operator) operand.</summary>
    public enum AlarmOperator
    {
        [Description("<")]
        Less,
        [Description("<=")]
        LessOrEqual,
        [Description("=")]
        Equal,
        [Description("!=")]
        NotEqual,
        [Description(">=")]
        GreaterOrEqual,
        [Description(">")]
        Greater,
    }

    /// <summary>Severity of an alarm, also the index of its colours in the gauges.</summary>
    public enum AlarmSeverity
    {
        Low,
        Medium,
        High,
    }

    /// <summary>The ECU interface a description (A2L) logs through.</summary>
    public enum ComInterface
    {
        /// <summary>Logging by identifier (WELSALIX_LOG_BY_IDENTIFIER).</summary>
        CanUDS,
        /// <summary>Logging by address (WELSALIX_LOG_BY_ADDRESS).</summary>
        CanWELSALIX,
        /// <summary>Logging by patch (WELSALIX_LOG_BY_PATCH).</summary>
        CanBFLASI,
    }

    /// <summary>Progress of checking measurements online: 0..100, NaN when done.</summary>
    public sealed class LoggingProgressEventArgs : EventArgs
    {
        public double Value { get; }

        public LoggingProgressEventArgs(double value)
        {
            Value = value;
        }
    }
}
