/*
 * Drives a device bootloader over an FTDI link: it resets the interface and the device, reads an
 * identification record, runs flash sector steps, reads a firmware hash and jumps to an
 * application. Each command method builds a parameter array and passes it to
 * FtdiInterface.SendAndWaitResponse with command id 0 and an expected response byte. A nonzero
 * status from that call becomes a return value of 4, or 5 for the jump, and success returns 0.
 * State shared between calls lives in the static SerialNumber and in the error text kept in
 * ErrorType.LastError.
 */
using System;
using System.Threading;

using welsaLix.Hardware.Global;

namespace welsaLix.Hardware.UCI.Base
{
    public class Bootloader
    {
        internal const int FirmwareBlockSize = 192;
        internal const int ChunkSize = 128;

        private const int BaudrateIndex = 5;

        private const String SetupVersion = "";
        private const String m_ErrorType = "";

        /// <summary>
        /// Written only by Identification; keeps its previous value when the serial bytes cannot be
        /// extracted from a response.
        /// </summary>
        public static volatile UInt32 SerialNumber;

        /// <summary>
        /// Reads and writes ErrorType.LastError directly, so this class and any other code using
        /// that static share one error text.
        /// </summary>
        public static String UCIErrorDescription
        {
            get
            {
                return ErrorType.LastError;
            }
            set
            {
                ErrorType.LastError = value;
            }
        }

        internal struct PacketBuffer
        {
            public Byte Code;
            public Byte[] Payload;
            public Byte[] Trailer;
        }

        private String ProfileName = String.Empty;

        /// <summary>
        /// Reports FTDI failure only through the return value of 4; HardwareReset supplies the
        /// error text when this fails inside its sequence.
        /// </summary>
        public static UInt32 SetBaudrate()
        {

            if (FtdiInterface.SetBaudrateA(
                    (uint)FtdiInterface.Baudrate.mFT_BAUD_12000000) != 0)
            {
                // FT_SetBaudRate failed
                return 4;
            }

            return 0;
        }

        /// <summary>
        /// Resets the interface, enters MPSSE mode, pulses the reset pin, resets the interface
        /// again and then sets the baud rate, with waits between these steps. It stops at the first
        /// failing step, stores a newline-terminated description and returns 4, so later steps are
        /// not attempted.
        /// </summary>
        public static UInt32 HardwareReset()
        {
            if (FtdiInterface.ResetInterfaceMpsseMode(1) != 0)
            {
                UCIErrorDescription = "Ftdi_ResetDevice failed" + Environment.NewLine;
                return 4;
            }

            if (FtdiInterface.SetInterfaceMpsseMode() != 0)
            {
                UCIErrorDescription = "SetInterfaceMpsseMode failed" + Environment.NewLine;
                return 4;
            }

            if (FtdiInterface.SetInterfaceResetPin(true) != 0)
            {
                UCIErrorDescription = "SetInterfaceResetPin(true) failed" + Environment.NewLine;
                return 4;
            }

            // Keeps the reset pin asserted for 50 ms before releasing it.
            Thread.Sleep(50);

            if (FtdiInterface.SetInterfaceResetPin(false) != 0)
            {
                UCIErrorDescription = "SetInterfaceResetPin(false) failed" + Environment.NewLine;
                return 4;
            }

            if (FtdiInterface.ResetInterfaceMpsseMode(1) != 0)
            {
                UCIErrorDescription = "Ftdi_ResetDevice failed" + Environment.NewLine;
                return 4;
            }

            Thread.Sleep(Define.TICKS_100MS);

            // new FTDI chip command then wait
            if (SetBaudrate() != 0)
            {
                UCIErrorDescription = "Ftdi_SetBaudrate() failed." + Environment.NewLine;
                return 4;
            }

            Thread.Sleep(Define.TICKS_100MS);

            return 0;
        }

        public static UInt32 Identification()
        {

            int CmdID = 0;
            int RspID = (int)FtdiInterface.CommandResponseByte.CommandId_Identification;

            Byte[] CmdParamL = new Byte[0];
            Byte[] RspParamL;

            if (FtdiInterface.SendAndWaitResponse(CmdID, (FtdiInterface.CommandResponseByte)RspID, CmdParamL, out RspParamL, 500) != 0)
            {
                return 4;
            }

            // The first two response bytes are dropped; Sym holds the rest of the payload.
            Byte[] Sym = new Byte[RspParamL.Length - 2];

            try
            {
                Array.Copy(RspParamL, 2, Sym, 0, Sym.Length);
            }
            catch (Exception e)
            {
                return 4;
            }

            try
            {
                Byte[] SN = new Byte[2];
                // Takes bytes 130 and 131 of Sym, which are bytes 132 and 133 of the raw response.
                // If the response is too short, Array.Copy throws, the catch below swallows it,
                // SerialNumber stays unchanged and the method still returns 0.
                Array.Copy(Sym, 130, SN, 0, 2);
                Crc32 Crc32 = new Crc32();
                SerialNumber = Crc32.ComputeChecksum(SN);
            }
            catch
            {
                // Ignore error
            }

            return 0;
        }

        /// <summary>
        /// Sends 0x01 followed by the sector index. Only the status is checked, and the response
        /// bytes are discarded.
        /// </summary>
        public static UInt32 InitializeSector(Byte sectorIndex)
        {
            int CmdID = 0;
            int RspID = (int)FtdiInterface.CommandResponseByte.CommandId_Flash;
            Byte[] CmdParamL = new Byte[2];
            Byte[] RspParamL;

            CmdParamL[0] = 0x01;
            CmdParamL[1] = sectorIndex;

            if (FtdiInterface.SendAndWaitResponse(CmdID, (FtdiInterface.CommandResponseByte)RspID, CmdParamL, out RspParamL, 500) != 0)
            {
                return 4;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Sends the single byte 0x02, which carries no sector index.
        /// </summary>
        public static UInt32 EraseSector()
        {
            int CmdID = 0;
            int RspID = (int)FtdiInterface.CommandResponseByte.CommandId_Flash;
            Byte[] CmdParamL = new Byte[1];
            Byte[] RspParamL;

            CmdParamL[0] = 0x02;

            if (FtdiInterface.SendAndWaitResponse(CmdID, (FtdiInterface.CommandResponseByte)RspID, CmdParamL, out RspParamL, 500) != 0)
            {
                return 4;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// The parameters are 0x03 followed by the sector bytes, so a 128-byte chunk produces a
        /// 129-byte parameter array.
        /// </summary>
        public static UInt32 ProgramSector(Byte[] sectorData)
        {
            int CmdID = 0;
            int RspID = (int)FtdiInterface.CommandResponseByte.CommandId_Flash;

            // prepare params
            Byte[] CmdParamL = new Byte[sectorData.Length + 1];
            CmdParamL[0] = 0x03;

            try
            {
                Array.Copy(sectorData, 0, CmdParamL, 1, sectorData.Length);
            }
            catch (Exception e)
            {
                return 4;
            }

            Byte[] RspParamL;

            if (FtdiInterface.SendAndWaitResponse(CmdID, (FtdiInterface.CommandResponseByte)RspID, CmdParamL, out RspParamL, 500) != 0)
            {
                return 4;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Uses the same layout as ProgramSector, with 0x04 followed by the signature bytes.
        /// </summary>
        public static UInt32 VerifySector(Byte[] sectorSignature)
        {
            int CmdID = 0;
            int RspID = (int)FtdiInterface.CommandResponseByte.CommandId_Flash;

            // prepare params
            Byte[] CmdParamL = new Byte[sectorSignature.Length + 1];
            CmdParamL[0] = 0x04;

            try
            {
                Array.Copy(sectorSignature, 0, CmdParamL, 1, sectorSignature.Length);
            }
            catch (Exception e)
            {
                return 4;
            }

            Byte[] RspParamL;

            if (FtdiInterface.SendAndWaitResponse(CmdID, (FtdiInterface.CommandResponseByte)RspID, CmdParamL, out RspParamL, 500) != 0)
            {
                return 4;
            }
            else
            {
                return 0;
            }
        }

        public static UInt32 GetFirmwareHash(byte sector,
                                             out String welsaLixHash)
        {
            // Set before any early return, so every failure path leaves the out value empty.
            welsaLixHash = "";

            int CmdID = 0;
            int RspID = (int)FtdiInterface.CommandResponseByte.CommandId_FirmwareHash;

            // prepare params
            Byte[] CmdParamL = new Byte[1];
            CmdParamL[0] = sector;

            Byte[] RspParamL;

            if (FtdiInterface.SendAndWaitResponse(CmdID,
                                                  (FtdiInterface.CommandResponseByte)RspID,
                                                  CmdParamL,
                                                  out RspParamL,
                                                  500) != 0)
            {
                return 4;
            }
            // Writes the raw response to the console as dash-separated hex before its length is
            // checked.
            Console.WriteLine(BitConverter.ToString(RspParamL));
            // Any response other than exactly 19 bytes is rejected. After the 3-byte header, 16
            // hash bytes remain.
            if (RspParamL.Length != 19)
            {
                return 4;
            }

            Byte[] Hash = new Byte[RspParamL.Length - 3];

            try
            {
                Array.Copy(RspParamL, 3, Hash, 0, Hash.Length);
            }
            catch (Exception e)
            {
                return 4;
            }

            // BitConverter.ToString yields uppercase pairs such as "96-E0-…". Removing the dashes
            // gives a 32-character string in the format CheckUpdateNeeded compares against.
            welsaLixHash = BitConverter.ToString(Hash).Replace("-", string.Empty);

            Console.WriteLine(welsaLixHash);

            return 0;
        }

        public static UInt32 JumpToApplicationSoftware(Byte applicationSoftwareIndex)
        {
            int CmdID = 0;
            int RspID = (int)FtdiInterface.CommandResponseByte.CommandId_Jump;
            Byte[] CmdParamL = new Byte[1];
            Byte[] RspParamL;

            CmdParamL[0] = applicationSoftwareIndex;

            // The timeout here is 0, unlike the 500 used by the other commands, and a failure
            // returns 5 instead of 4.
            if (FtdiInterface.SendAndWaitResponse(CmdID, (FtdiInterface.CommandResponseByte)RspID, CmdParamL, out RspParamL, 0) != 0)
            {
                return 5;
            }

            return 0;
        }

        #region Custom code

        /// <summary>
        /// Returns 4 when the hash cannot be read, and updateNeeded then stays false. Otherwise it
        /// returns 0, and updateNeeded is true whenever the hash differs from the fixed reference.
        /// </summary>
        public static UInt32 CheckUpdateNeeded(out bool updateNeeded)
        {
            // default value
            updateNeeded = false;

            // get hash of sector 12
            String hash;

            if (Bootloader.GetFirmwareHash((byte)0x0C, out hash) != 0)
                return 4;

            // This is an ordinal, case-sensitive comparison, so the reference must keep the
            // uppercase hex format produced by GetFirmwareHash.
            if (hash != "96E000005CD1ADF8C220036F94000000")
                updateNeeded = true;

            return 0;
        }

        #endregion
    }
}
