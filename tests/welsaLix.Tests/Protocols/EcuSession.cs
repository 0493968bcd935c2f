using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using FTD2XX_NET;
using welsaLix.Hardware.UCI.Base;
using welsaLix.Tests.Channels;

namespace welsaLix.Tests.Protocols
{
    // The UCI API opened on the device stand-in (UciChannelTest); the test queues what the ECU answers as the device's receive replies.
    public abstract class EcuSession : UciChannelTest
    {
        protected const ushort IsoTpTx = 0x1200, IsoTpRx = 0x1201, CanTx = 0x1000, CanRx = 0x1001, KlineTx = 0x2001, KlineRx = 0x2002;

        // ISO-TP stack A receive: [id(4), padding, ext, length(2), payload]
        protected static void EcuIsoTp(params byte[] payload)
        {
            UciDevice.QueueReply(1, IsoTpRx, new byte[] { 0, 0, 0x07, 0xE8, 1, 0, (byte)(payload.Length >> 8), (byte)payload.Length }.Concat(payload).ToArray());
        }

        // CAN receive: [frame type(2), count(2), id(4), length, payload]
        protected static void EcuCan(uint id, params byte[] payload)
        {
            UciDevice.QueueReply(1, CanRx, new byte[] { 0, 0, 0, 1, (byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id, (byte)payload.Length }.Concat(payload).ToArray());
        }

        protected static void EcuKline(params byte[] bytes)
        {
            UciDevice.QueueReply(1, KlineRx, bytes);
        }

        protected static byte[][] Sent(ushort code)
        {
            return Sent((FtdiInterface.CommandResponseByte)code);
        }

        // CAN frames sent: [?(2), count(2), id(4), length, data]
        protected static byte[][] SentCanData(uint id)
        {
            return Sent(CanTx).Where(p => p.Length > 8 && (uint)(p[4] << 24 | p[5] << 16 | p[6] << 8 | p[7]) == id)
                .Select(p => p.Skip(9).Take(p[8]).ToArray()).ToArray();
        }

        protected static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > 5000)
                {
                    throw new TimeoutException();
                }
                Thread.Sleep(1);
            }
        }
    }
}
