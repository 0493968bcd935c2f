// Stand-in for the bravelia ASAP2 library (renamed third-party, not served): IF_DATA nodes
// (welsaLix's own WELSALIX configuration blocks, and the XCP / CCP transport nodes welsaLixCAN reads).
// The reader fills their public properties from the keywords of the block that bears the class name.
using System;
using System.Linq;

namespace bravelia.ASAP2.XCP
{
    /// <summary>An XCP transport layer block (XCP_ON_CAN…) of IF_DATA XCP.</summary>
    public class A2LXCP_MEDIA : A2LNODE
    {
    }

    /// <summary>The CAN_FD block of an XCP_ON_CAN block.</summary>
    public sealed class A2LXCP_CAN_FD : A2LNODE
    {
        /// <summary>Data phase bit rate (CAN_FD_DATA_TRANSFER_BAUDRATE).</summary>
        public uint DataTransferBaudrate { get; set; }
    }
}

namespace bravelia.ASAP2.CCP
{
    /// <summary>The TP_BLOB block of IF_DATA ASAP1B_CCP.</summary>
    public sealed class A2LCCP_TP_BLOB : A2LNODE
    {
    }
}

namespace bravelia.ASAP2.WELSALIX
{
    public enum FW_ROUTING { None, ChecksumValidation }

    public enum DefineDIDFmt { CLEAR_PATCH, DIRECT_DIDs, CASCADING_SETUP }

    /// <summary>The ECU connection of a welsaLix logging method (ISO-TP ids, timing, sessions).</summary>
    public class WELSALIX_BASE_CONFIG : A2LNODE
    {
        public uint Baudrate { get; set; } = 500000;
        public uint PWMRampLength { get; set; }
        public uint TxId { get; set; }
        public uint TxExt { get; set; }
        public uint RxId { get; set; }
        public uint RxExt { get; set; }
        public uint FcId { get; set; } = 0xffffffff;
        public uint FcExt { get; set; }
        public bool IsTxExtUsed { get; set; }
        public bool IsRxExtUsed { get; set; }
        public bool NoPadding { get; set; }
        public bool CleanBufferBeforeRequest { get; set; }
        public uint SeparatorTime { get; set; }
        /// <summary>Response timeout [ms].</summary>
        public double Timeout { get; set; } = 1000;
        public uint MaxRequestsPerSec { get; set; }
        public uint RetryCountIfNoResponse { get; set; } = 1;
        public byte PrepSession { get; set; }
        public byte TermSession { get; set; }
        public byte[] TesterPresentCmd { get; set; } = { 0x3E, 0x00 };
        public FW_ROUTING DiagnosticFirewall { get; set; }

        /// <summary>The id requests are sent on: the flow-control id when one is set, else TxId.</summary>
        public uint GetTxId() => FcId != 0xffffffff ? FcId : TxId;
        public uint GetTxExt() => FcId != 0xffffffff ? FcExt : TxExt;
    }

    /// <summary>Logging by data identifiers (UDS 0x22 / stacked / dynamically defined DIDs).</summary>
    public sealed class WELSALIX_LOG_BY_IDENTIFIER : WELSALIX_BASE_CONFIG
    {
        public byte Service { get; set; } = 0x22;
        public bool DIDInResponse { get; set; } = true;
        public byte DIDSize { get; set; } = 2;
        public uint MaxReqSize { get; set; } = 4095;
        public uint MaxResSize { get; set; } = 4095;
        /// <summary>Tester present period [ms].</summary>
        public int TesterPresentCycle { get; set; } = 2000;
        public bool AddressAllowed { get; set; }

        /// <summary>Whether measurements without DID may be read by their address.</summary>
        public bool IsAddressAllowed() => AddressAllowed;
    }

    /// <summary>Logging by memory address (UDS 0x23).</summary>
    public sealed class WELSALIX_LOG_BY_ADDRESS : WELSALIX_BASE_CONFIG
    {
        public byte AddrFieldLen { get; set; } = 4;
        public byte SizeFieldLen { get; set; } = 1;
        public bool AdrInResponse { get; set; }
        public bool IsPayloadReversed { get; set; }
        public uint MaxResSize { get; set; } = 4095;
    }

    public sealed class WELSALIX_LOG_BY_PATCH : WELSALIX_BASE_CONFIG
    {
    }

    /// <summary>DIDs of a measurement's elements and which elements are preselected.</summary>
    public sealed class WELSALIX_BF_BLOB : A2LNODE
    {
        /// <summary>A data identifier; the upper 16 bits carry the value's bit offset in the DID's record.</summary>
        public struct DIDType
        {
            public uint Value;
        }

        public DIDType[] DIDs { get; set; }
        public int[] Preselected { get; set; }

        public bool IsPreselected(int index) => Preselected != null && Preselected.Contains(index);
    }

    /// <summary>Dynamically defined DIDs (UDS 0x2C) and their periodic transmission (0x2A).</summary>
    public sealed class BF_DYNAMIC_DID : A2LNODE
    {
        public DefineDIDFmt DefineDIDFmt { get; set; }
        public byte AddrFieldLen { get; set; } = 4;
        public byte SizeFieldLen { get; set; } = 1;
        public ushort DIDBase { get; set; } = 0xF200;
        public int DIDCount { get; set; } = 1;
        public uint PeriodicID { get; set; }
        public uint PeriodicRate { get; set; }
    }

    /// <summary>Holds the unlock method of the ECU (BF_SECURITY_ACCESS).</summary>
    public sealed class BF_UNLOCK : A2LNODE
    {
    }

    /// <summary>Security access (UDS 0x27) parameters.</summary>
    public sealed class BF_SECURITY_ACCESS : A2LNODE
    {
        public byte Session { get; set; }
        public byte Level { get; set; } = 1;
        public byte Algorithm { get; set; }
        public int[] InputValues { get; set; }
    }
}

namespace bravelia.ASAP2.WELSALIX.Protocols
{
    public enum UnlockResult { No, SessionError, SeedError, UndefinedAlgo, CalcFailed, KeyError }
}
