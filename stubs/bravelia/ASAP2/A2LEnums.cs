// Stand-in for the bravelia ASAP2 library (renamed third-party, not served): enums of the A2L object model.
// One conversion-type enum; the callers spell its type name three ways.
global using CompuMethodType = bravelia.ASAP2.CONVERSION_TYPE;
global using ConversionType = bravelia.ASAP2.CONVERSION_TYPE;
using System;

namespace bravelia.ASAP2
{
    /// <summary>Kind of an A2L node. Callers spell the same kind in up to three ways (aliases share the value).</summary>
    public enum A2LType
    {
        A2L_TYPE_UNKNOWN,
        A2L_TYPE_PROJECT,
        A2L_TYPE_MODULE,
        A2L_TYPE_MEMORY_SEGMENT,
        A2L_TYPE_MEASUREMENT,
        A2L_TYPE_CHARACTERISTIC,
        A2L_TYPE_AXIS_PTS,
        A2L_TYPE_AXIS_DESCR,
        A2L_TYPE_RECORD_LAYOUT,
        A2L_TYPE_COMPU_METHOD,
        A2L_TYPE_COMPU_TAB,
        A2L_TYPE_COMPU_VTAB,
        A2L_TYPE_COMPU_VTAB_RANGE,
        A2L_TYPE_FUNCTION,
        A2L_TYPE_GROUP,
        A2L_TYPE_DEF_CHARACTERISTIC,
        A2L_TYPE_REF_CHARACTERISTIC,
        A2L_TYPE_IN_MEASUREMENT,
        A2L_TYPE_OUT_MEASUREMENT,
        A2L_TYPE_LOC_MEASUREMENT,
        A2L_TYPE_REF_MEASUREMENT,
        A2L_TYPE_SUB_FUNCTION,
        A2L_TYPE_SUB_GROUP,
        A2L_TYPE_IF_DATA,

        AXIS_PTS = A2L_TYPE_AXIS_PTS,
        RECORD_LAYOUT = A2L_TYPE_RECORD_LAYOUT,
        COMPU_METHOD = A2L_TYPE_COMPU_METHOD,
        COMPU_VTAB = A2L_TYPE_COMPU_VTAB,

        tmeasurement = A2L_TYPE_MEASUREMENT,
        tfunction = A2L_TYPE_FUNCTION,
        tgroup = A2L_TYPE_GROUP,
        tin_measurement = A2L_TYPE_IN_MEASUREMENT,
        tout_measurement = A2L_TYPE_OUT_MEASUREMENT,
        tloc_measurement = A2L_TYPE_LOC_MEASUREMENT,
        tref_measurement = A2L_TYPE_REF_MEASUREMENT,
    }

    /// <summary>Characteristic kind; flags so a filter can combine them, ordered by dimension.</summary>
    [Flags]
    public enum CHAR_TYPE
    {
        NONE = 0,
        /// <summary>Spelling of NONE in the emulator settings (FilterType default).</summary>
        NotSet = NONE,
        VALUE = 1,
        ASCII = 2,
        VAL_BLK = 4,
        CURVE = 8,
        MAP = 16,
        CUBOID = 32,
        CUBE_4 = 64,
        CUBE_5 = 128,
        CUBOID_4 = CUBE_4,
        CUBOID_5 = CUBE_5,
        CUBOID4 = CUBE_4,
        CUBOID5 = CUBE_5,
    }

    public enum AXIS_TYPE { FIX_AXIS, STD_AXIS, RES_AXIS, COM_AXIS, CURVE_AXIS }

    /// <summary>COMPU_METHOD kind; the numeric kinds come before the table kinds.</summary>
    public enum CONVERSION_TYPE { IDENTICAL, FORM, LINEAR, RAT_FUNC, TAB_INTP, TAB_NOINTP, TAB_VERB }
}
