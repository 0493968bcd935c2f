/*
 * Holds one named value that is either a boolean or a string, with Type recording which field
 * carries it; the constructor overload that is called sets Type. Equality and hashing use Name
 * alone, so list lookups and List.Remove treat two parameters with the same name as the same item,
 * whatever their type or value.
 */
using System;

namespace welsaLix.Tools.Parameters
{
    public class BFParameter : IEquatable<BFParameter>
    {
        #region Properties

        public enum ParameterType
        {
            BOOLEAN,
            STRING
        }

        public string Name { get; set; }

        public bool BooleanValue { get; set; }

        public string StringValue { get; set; }

        public ParameterType Type { get; set; }
        #endregion

        #region Constructor

        public BFParameter(string name, bool value)
        {
            Name = name;
            Type = ParameterType.BOOLEAN;
            BooleanValue = value;
        }

        public BFParameter(string name, string value)
        {
            Name = name;
            Type = ParameterType.STRING;
            StringValue = value;
        }

        #endregion

        #region Methods

        public override string ToString()
        {
            // Example: a boolean named FORCED_RECOVERY holding true prints as
            // [FORCED_RECOVERY]:True, and a string parameter with a null value prints as the
            // bracketed name and a colon.
            return "[" + Name + "]:" +
                (Type == ParameterType.STRING ? StringValue : BooleanValue.ToString());
        }

        // Override the Object.Equals(object) method:
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            BFParameter otherParameter = obj as BFParameter;

            if (otherParameter == null)
                return false;
            else
                return Equals(otherParameter);
        }

        // Override the Object.GetHashCode() method:
        public override int GetHashCode()
        {
            // Hashes Name only, to match Equals, so Name must not be null here.
            return this.Name.GetHashCode();
        }

        // Implement the generic Equals method defined by IEquatable<BFParameter>:
        public bool Equals(BFParameter other)
        {
            // The comparison is ordinal and case-sensitive, so names that differ only in case are
            // distinct; this.Name must be non-null.
            if (other == null)
                return false;
            else
                return (this.Name.Equals(other.Name));
        }
        #endregion
    }
}
