/*
 * Sends command-ID-1 requests that start and stop the device's periodic tasks and that reset,
 * enable and read its 100 µs debug chronometers. Each request goes through
 * FtdiInterface.SendAndWaitResponse with a wait argument of 500. Every method except
 * DebugChrono100usGet passes the status from SendAndWaitResponse straight back.
 * DebugChrono100usGet returns 1 on failure and otherwise turns the reply bytes into readable text.
 */
using System;
using System.Text;

using welsaLix.Hardware.Global;

namespace welsaLix.Hardware.UCI.Base
{
    public class InternalSettings
    {
        private enum InternalCommand : byte
        {
            Idle = 0,
            Pending = 1,
            Complete = 2,
        }

        public static UInt32 StartPeriodicTasks()
        {
            int CmdID = 1;
            int RspID = (int)FtdiInterface.CommandResponseByte.CommandId_Initialize;
            Byte[] CmdParamL = new Byte[1];
            Byte[] RspParamL;

            // Debug Flag : 1 = Enable; 0 = Disable
            CmdParamL[0] = 0x01;

            return FtdiInterface.SendAndWaitResponse(CmdID, (FtdiInterface.CommandResponseByte)RspID, CmdParamL, out RspParamL, 500);
        }

        /// <summary>
        /// Sends two bytes where StartPeriodicTasks sends one. Byte 0 stays 0x00 from array
        /// initialisation rather than 0x01, and byte 1 carries the StopTimebase flag.
        /// </summary>
        public static UInt32 StopPeriodicTasks(bool StopTimebase)
        {
            int CmdID = 1;
            int RspID = (int)FtdiInterface.CommandResponseByte.CommandId_Initialize;
            Byte[] CmdParamL = new Byte[2];
            Byte[] RspParamL;

            // Terminate Debug Flag : 1 = Enable; 0 = Disable
            CmdParamL[1] = StopTimebase ? (Byte)0x01 : (Byte)0x00;

            return FtdiInterface.SendAndWaitResponse(CmdID, (FtdiInterface.CommandResponseByte)RspID, CmdParamL, out RspParamL, 500);
        }

        /// <summary>
        /// Byte 0 selects the debug action: 0x00 here, left at its default, then 0x01 to enable and
        /// 0x02 to read. Byte 1 is the chrono index and byte 2 the enable flag, and unused bytes
        /// stay zero.
        /// </summary>
        public static UInt32 DebugChrono100usReset(byte Chrono100usIdx)
        {
            int CmdID = 1;
            int RspID = (int)FtdiInterface.CommandResponseByte.CommandId_Debug;
            Byte[] CmdParamL = new Byte[3];
            Byte[] RspParamL;

            CmdParamL[1] = Chrono100usIdx;

            return FtdiInterface.SendAndWaitResponse(CmdID, (FtdiInterface.CommandResponseByte)RspID, CmdParamL, out RspParamL, 500);
        }

        public static UInt32 DebugChrono100usEnable(byte Chrono100usIdx,
                                                    bool enable)
        {
            int CmdID = 1;
            int RspID = (int)FtdiInterface.CommandResponseByte.CommandId_Debug;
            Byte[] CmdParamL = new Byte[3];
            Byte[] RspParamL;

            CmdParamL[0] = 0x01;
            CmdParamL[1] = Chrono100usIdx;
            CmdParamL[2] = enable ? (Byte)0x01 : (Byte)0x00;

            return FtdiInterface.SendAndWaitResponse(CmdID, (FtdiInterface.CommandResponseByte)RspID, CmdParamL, out RspParamL, 500);
        }

        /// <summary>
        /// Leaves ChronoValues empty when the request fails.
        /// </summary>
        public static UInt32 DebugChrono100usGet(out String ChronoValues)
        {
            ChronoValues = "";
            UInt32 Index = 0;

            int CmdID = 1;
            int RspID = (int)FtdiInterface.CommandResponseByte.CommandId_Debug;
            Byte[] CmdParamL = new Byte[3];
            Byte[] RspParamL;

            CmdParamL[0] = 0x02;

            if (FtdiInterface.SendAndWaitResponse(CmdID, (FtdiInterface.CommandResponseByte)RspID, CmdParamL, out RspParamL, 500) != 0)
            {
                return 1;
            }
            else
            {
                // The reply starts with a chrono count byte and a trace length byte shared by all
                // chronos. Then each chrono has three UInt32 fields read by Helper, followed by
                // traceSize ASCII bytes. For example, a count of 2 and a trace length of 8 give
                // two blocks, each with Counter, OverCounter, Message and an 8-character Trace.
                int nbrOfChrono100us = RspParamL[Index++];
                int traceSize = RspParamL[Index++];

                for (UInt32 chronoIdx = 0; chronoIdx < nbrOfChrono100us; chronoIdx += 1)
                {
                    ChronoValues += "Chrono100us[" + chronoIdx + "]" + Environment.NewLine;
                    ChronoValues += string.Format("{0,-20}", "Counter") + ": " + Helper.GetUInt32_UpdateIdx(RspParamL, ref Index) + Environment.NewLine;
                    ChronoValues += string.Format("{0,-20}", "OverCounter") + ": " + Helper.GetUInt32_UpdateIdx(RspParamL, ref Index) + Environment.NewLine;
                    ChronoValues += string.Format("{0,-20}", "Message") + ": " + Helper.GetUInt32_UpdateIdx(RspParamL, ref Index) + Environment.NewLine;
                    ChronoValues += string.Format("{0,-20}", "Trace") + ": " + Encoding.ASCII.GetString(RspParamL, (int)Index, (int)traceSize); Index += (UInt32)traceSize;
                    ChronoValues += Environment.NewLine + Environment.NewLine;
                }

                // The two trailing values are combined by bitwise OR into the single figure
                // printed as the global CRC.
                UInt64 crcC0C1 = Helper.GetUInt32_UpdateIdx(RspParamL, ref Index) | Helper.GetUInt32_UpdateIdx(RspParamL, ref Index);
                ChronoValues += "Global CRC : " + crcC0C1 + Environment.NewLine;
            }

            return 0;
        }
    }
}
