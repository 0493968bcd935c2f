// Stand-in for the bravelia ASAP2 library (renamed third-party, not served): a measurement element to acquire (DAQ).
using System;

namespace bravelia.ASAP2
{
    /// <summary>One element of a measurement (Index into its array, 0 for a scalar) to acquire.
    /// Equal when measurement and index are equal (callers remove and look up by a new instance).</summary>
    public sealed class DAQMeasurement : IEquatable<DAQMeasurement>
    {
        public A2LMEASUREMENT Measurement { get; }
        public int Index { get; }

        public DAQMeasurement(A2LMEASUREMENT measurement, int index)
        {
            Measurement = measurement;
            Index = index;
        }

        public bool Equals(DAQMeasurement other) => other != null && ReferenceEquals(Measurement, other.Measurement) && Index == other.Index;

        public override bool Equals(object obj) => Equals(obj as DAQMeasurement);

        public override int GetHashCode() => HashCode.Combine(Measurement, Index);

        public override string ToString() => Measurement == null ? string.Empty : Measurement.getArraySize() > 1 ? $"{Measurement.Name}[{Index}]" : Measurement.Name;
    }
}
