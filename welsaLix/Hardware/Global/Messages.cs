// Message types of the UCI API (welsaLix.Hardware.Global), declared nowhere in the first commit; members are those the callers use.
using System;

namespace welsaLix.Hardware.Global
{
    /// <summary>A CAN / CAN-FD frame.</summary>
    public struct CanMessage
    {
        public uint Identifier;
        public byte[] Payload;
        public bool IsFD;

        public CanMessage(uint identifier, byte[] payload, bool isFD)
        {
            Identifier = identifier;
            Payload = payload;
            IsFD = isFD;
        }
    }

    /// <summary>An ISO-TP (ISO 15765-2) message.</summary>
    public struct IsoTpMessage
    {
        public uint Identifier;
        public byte ExtendedIdentifier;
        public bool Padding;
        public byte[] Payload;

        /// <summary>An empty message (a read that got nothing leaves this, 008 CustomOverCAN reads its length).</summary>
        public IsoTpMessage()
        {
            Identifier = 0;
            ExtendedIdentifier = 0;
            Padding = false;
            Payload = new byte[0];
        }

        public IsoTpMessage(uint identifier, byte[] payload, bool padding)
        {
            Identifier = identifier;
            ExtendedIdentifier = 0;
            Padding = padding;
            Payload = payload;
        }
    }

    /// <summary>A K-line / UART message and the frame format it is sent in.</summary>
    public class UartMessage
    {
        public enum FormatSpecification
        {
            Iso14230,
            Iso14230_LenAddress,
            Iso14230_LenNoAddress,
            Iso14230_NoLenAddress,
            Iso14230_NoLenNoAddress,
            TurbanSpec,
            RawMessage,
            // names of the 008 protocol stacks (KwpOverKline.SetSpecification 1139-1146; "Len" of the 005 names = length in the format byte)
            SrcTgtBytes = Iso14230_NoLenAddress,
            LengthByte = Iso14230_NoLenNoAddress,
            DefaultKWP = Iso14230_LenAddress,
            FormatByteOnly = Iso14230_LenNoAddress,
            Raw = RawMessage,
            PayloadOnly = RawMessage,
            None = Iso14230,           // unset (KwpOverKline before FastInit): reads any ISO 14230 header
        }

        public FormatSpecification Specification { get; set; }
        public byte[] Payload { get; set; } = new byte[0];
        public byte Target { get; set; }
        public byte Source { get; set; }

        public UartMessage(FormatSpecification specification)
        {
            Specification = specification;
        }
    }

    /// <summary>A SAE J1850 message.</summary>
    public class J1850Message
    {
        public byte Priority;
        public byte MSGType;
        public byte Tgt;
        public byte Src;
        public byte HeaderRaw;
        public byte ReceivedCRC;
        public bool Header3Bytes;
        public bool IFRRequired;
        public bool PhysicalAddrMode;
        public byte[] data = new byte[0];
    }

    /// <summary>A VW TP2.0 message.</summary>
    public class TP20Message
    {
        public byte[] Payload;

        public TP20Message()
        {
            Payload = new byte[0];
        }

        public TP20Message(byte[] payload)
        {
            Payload = payload;
        }
    }
}
