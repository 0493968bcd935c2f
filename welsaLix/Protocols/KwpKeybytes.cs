// ISO 14230-2 key bytes (welsaLix.Hardware.Global), declared nowhere in the first commit: the header formats an ECU names in its
// StartCommunication answer (KwpOverKline.FastInit/SetSpecificationFromKeyBytes).
using System.Collections.Generic;

namespace welsaLix.Hardware.Global
{
    public static class KwpKeybytes
    {
        /// <summary>How the header carries the length: in the format byte only (None) or in an additional length byte.</summary>
        public enum LengthInformation
        {
            None,
            LengthByte,
            FormatOrLengthByte,
        }

        /// <summary>Whether the header carries target and source address bytes.</summary>
        public enum AddressInformation
        {
            WithoutAddressInformation,
            WithAddressInformation,
        }

        public struct Keybytes
        {
            /// <summary>KB2 &lt;&lt; 8 | KB1, as FastInit reads them from the answer (parity bits included).</summary>
            public ushort KeyWord;
            public LengthInformation HeaderLength;
            public AddressInformation HeaderAddress;
        }

        /// <summary>The key words 2000..2031: KB2 = 0x8F, KB1 = P 1 TP1 TP0 HB1 HB0 AL1 AL0 with odd parity P.</summary>
        public static readonly IEnumerable<Keybytes> FastInitKeyBytes = Build();

        private static List<Keybytes> Build()
        {
            List<Keybytes> list = new List<Keybytes>();
            for (int kb1 = 0x50; kb1 <= 0x6F; kb1++)
            {
                int ones = 0;
                for (int bit = 0; bit < 7; bit++)
                {
                    ones += (kb1 >> bit) & 1;
                }
                int withParity = (ones % 2 == 0) ? (kb1 | 0x80) : kb1;
                bool al0 = (kb1 & 0x01) != 0, al1 = (kb1 & 0x02) != 0, hb1 = (kb1 & 0x08) != 0;
                list.Add(new Keybytes
                {
                    KeyWord = (ushort)(0x8F00 | withParity),
                    HeaderLength = !al1 ? LengthInformation.None : (al0 ? LengthInformation.FormatOrLengthByte : LengthInformation.LengthByte),
                    HeaderAddress = hb1 ? AddressInformation.WithAddressInformation : AddressInformation.WithoutAddressInformation,
                });
            }
            return list;
        }
    }
}
