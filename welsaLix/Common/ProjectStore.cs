// The logger project (welsaLix.Common), declared nowhere in the first commit: sheets of gauge groups with their gauges
// and alarm conditions, kept as XML through XmlFile.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using bravelia.ASAP2;

namespace welsaLix.Common
{
    [XmlRoot("LoggerProject")]
    public class ProjectStore : XmlFile
    {
        /// <summary>Path of the measurement description (A2L).</summary>
        public string A2LFile { get; set; }

        public List<MSheet> Sheets { get; set; } = new List<MSheet>();

        public static ProjectStore Load(string path) => Open<ProjectStore>(path);

        public void Save(string path) => Serialize(path);

        /// <summary>A sheet: its groups; AddGroups keeps an empty group at the end, NameGroups numbers new groups.</summary>
        public class MSheet
        {
            [XmlAttribute]
            public string Name { get; set; }
            [XmlAttribute]
            public bool AddGroups { get; set; } = true;
            [XmlAttribute]
            public bool NameGroups { get; set; }
            public List<MGroup> Groups { get; set; } = new List<MGroup>();
        }

        /// <summary>A group of gauges; FilterSet hides measurements from its selection.</summary>
        public class MGroup
        {
            [XmlAttribute]
            public string Label { get; set; }
            public List<MGauge> Gauges { get; set; } = new List<MGauge>();
            public List<FilterBase> FilterSet { get; set; } = new List<FilterBase>();
        }

        /// <summary>A gauge: one element (Index) of a measurement (A2LRef = its name).</summary>
        public class MGauge
        {
            [XmlAttribute]
            public GaugeType Type { get; set; }
            [XmlAttribute]
            public string A2LRef { get; set; }
            [XmlAttribute]
            public int Index { get; set; }
            /// <summary>Label shown instead of the measurement's name, null for the name.</summary>
            [XmlAttribute]
            public string Label { get; set; }
            /// <summary>Decimals shown, -1 for the measurement's own.</summary>
            [XmlAttribute]
            public int DecimalCount { get; set; } = -1;
            /// <summary>Width of the gauge, 0 for automatic.</summary>
            [XmlAttribute]
            public int MaxWidth { get; set; }
            public List<AlarmCondition> Alarms { get; set; } = new List<AlarmCondition>();

            public MGauge() { }

            public MGauge(MGauge other)
            {
                Type = other.Type;
                A2LRef = other.A2LRef;
                Index = other.Index;
                SetProperties(other);
            }

            public MGauge(GaugeType type, A2LMEASUREMENT measurement, int index, int maxWidth)
            {
                Type = type;
                A2LRef = measurement?.Name;
                Index = index;
                MaxWidth = maxWidth;
            }

            /// <summary>Takes label, decimals, width and (copies of) the alarms of the other gauge.</summary>
            public void SetProperties(MGauge other)
            {
                Label = other.Label;
                DecimalCount = other.DecimalCount;
                MaxWidth = other.MaxWidth;
                Alarms = other.Alarms.Select(a => new AlarmCondition(a)).ToList();
            }

            /// <summary>The most severe alarm the value hits, null if none.</summary>
            public AlarmCondition IsAlarmHit(double value)
            {
                AlarmCondition hit = null;
                foreach (var alarm in Alarms)
                {
                    if (alarm.IsHit(value) && (hit == null || alarm.Severity > hit.Severity))
                        hit = alarm;
                }
                return hit;
            }
        }

        /// <summary>An alarm: value (Operator) Operand, shown in the colours of Severity.</summary>
        public class AlarmCondition
        {
            [XmlAttribute]
            public AlarmOperator Operator { get; set; }
            [XmlAttribute]
            public AlarmSeverity Severity { get; set; }
            [XmlAttribute]
            public double Operand { get; set; }

            public AlarmCondition() { }

            public AlarmCondition(AlarmCondition other)
            {
                Operator = other.Operator;
                Severity = other.Severity;
                Operand = other.Operand;
            }

            public bool IsHit(double value)
            {
                switch (Operator)
                {
                    case AlarmOperator.Less: return value < Operand;
                    case AlarmOperator.LessOrEqual: return value <= Operand;
                    case AlarmOperator.Equal: return value == Operand;
                    case AlarmOperator.NotEqual: return value != Operand;
                    case AlarmOperator.GreaterOrEqual: return value >= Operand;
                    case AlarmOperator.Greater: return value > Operand;
                    default: return false;
                }
            }
        }

        /// <summary>A filter of a group's measurement selection.</summary>
        [XmlInclude(typeof(NameFilter))]
        public abstract class FilterBase
        {
            /// <summary>True to hide the measurement.</summary>
            public abstract bool IsFiltered(A2LMEASUREMENT measurement);
        }

        /// <summary>Hides measurements whose name does not match the pattern (regular expression).</summary>
        public class NameFilter : FilterBase
        {
            [XmlAttribute]
            public string Pattern { get; set; }

            public override bool IsFiltered(A2LMEASUREMENT measurement) =>
                !string.IsNullOrEmpty(Pattern) && !Regex.IsMatch(measurement.Name, Pattern, RegexOptions.IgnoreCase);
        }
    }
}
