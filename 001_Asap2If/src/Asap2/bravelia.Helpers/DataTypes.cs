/*
 * Enums describing how raw values are typed, displayed and byte-ordered, each member labelled by a
 * Description attribute.
 */
using System.ComponentModel;

namespace bravelia.Helpers
{
    /// <summary>
    /// Defines the data types for the control.
    /// </summary>
    public enum DATA_TYPE
    {
        /// <summary>
        /// Members are numbered in declaration order from 0, so FLOAT16_IEEE is 10 and BITFIELD is
        /// 11; the numbers do not encode size.
        /// </summary>
        [Description("8 Bit unsigned")]
        UBYTE = 0,
        [Description("8 Bit signed")]
        SBYTE,
        [Description("16 Bit unsigned")]
        UWORD,
        [Description("16 Bit signed")]
        SWORD,
        [Description("32 Bit unsigned")]
        ULONG,
        [Description("32 Bit signed")]
        SLONG,
        [Description("32 Bit float")]
        FLOAT32_IEEE,
        [Description("64 Bit unsigned")]
        A_UINT64,
        [Description("64 Bit signed")]
        A_INT64,
        [Description("64 Bit float")]
        FLOAT64_IEEE,
        [Description("16 Bit float")]
        FLOAT16_IEEE,
        [Description("Bitfield")]
        BITFIELD
    }

    /// <summary>
    /// Specifies how data of ASAP2 data objects is formated in the data grid view
    /// </summary>
    public enum ValueObjectFormat
    {
        [Description("Physical values")]
        Physical,
        [Description("Raw values (decimal)")]
        Raw,
        [Description("Raw values (hexadecimal)")]
        RawHex,
        [Description("Raw values (binary)")]
        RawBin,
        [Description("Physical values (multidimensional array)")]
        MultidimArray,
        /// <summary>
        /// Common and DecValue have the same value as Physical, so they compare equal to it and
        /// cannot be told apart by value.
        /// </summary>
        [Description("Physical values")]
        Common = Physical,
        [Description("Physical values (decimal)")]
        DecValue = Physical
    }

    public enum BYTEORDER_TYPE
    {
        [Description("Big endian")]
        MSB_FIRST = 1,
        [Description("Big endian")]
        BIG_ENDIAN = 1,
        /// <summary>
        /// MSB_LAST has no explicit value, so it takes one more than the preceding BIG_ENDIAN (1),
        /// which is 2. That makes it equal to LITTLE_ENDIAN and BYTEORDER_LITTLE_ENDIAN.
        /// </summary>
        [Description("Little endian")]
        MSB_LAST,
        [Description("Little endian")]
        LITTLE_ENDIAN = 2,
        [Description("Little endian")]
        BYTEORDER_LITTLE_ENDIAN = 2,
        [Description("Not set")]
        NotSet = 0
    }
}
