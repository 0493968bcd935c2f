// Stand-in for the UCI USB device behind the FTDI chip: channel A (bootloader) and B (application, MPSSE pins) parse each command frame and answer it.
using System;
using System.Collections.Generic;
using System.Threading;
using welsaLix.Hardware.Global;

namespace FTD2XX_NET
{
    /// <summary>
    /// The UCI device. Plug() makes it present as "uci module A"/"uci module B". Each command frame the host writes is
    /// checked, recorded in Received and answered in the UCI reply format. A reply queued with QueueReply for that command
    /// is sent as is. A receive command with nothing queued answers "nothing received" (NothingReceived), so the host's own
    /// wait loop times out as on a quiet bus; another read command (ReadCommandsA/B) with nothing queued stays unanswered;
    /// any other command is acknowledged with status 0 and no data (channel A: the command byte), ping echoes its data.
    /// </summary>
    public static class UciDevice
    {
        public const ushort Ping = 0x0205;                  // UNIT_INFO_PING
        public const ushort MultiCommand = 0x8100;          // MULTICOMMAND_EXECUTE
        public const byte JumpToApplication = 0xF4;         // FIRMWARE_CALL_ASW: the bootloader starts the application, no reply

        /// <summary>Bootloader commands that read something: identification, firmware hash.</summary>
        public static readonly HashSet<byte> ReadCommandsA = new HashSet<byte> { 0xF0, 0xF2 };

        /// <summary>Application commands that read something: get-configuration, unit information, warnings, DAP receive, ADC.</summary>
        public static readonly HashSet<ushort> ReadCommandsB = new HashSet<ushort>
        {
            0x0200, 0x0201, 0x0203, 0x0206,
            0x1005, 0x100A, 0x1105, 0x110A, 0x1205, 0x1305, 0x1405, 0x1408, 0x1409,
            0x2006, 0x2106, 0x2206, 0x3002, 0x3006, 0x3106, 0x5102, 0x5800,
        };

        /// <summary>The answer of a receive command when nothing was received: CAN [frame type, count 0], ISO-TP and K-line/UART
        /// no data, TP2.0 and J1850 [length 0].</summary>
        public static readonly Dictionary<ushort, byte[]> NothingReceived = new Dictionary<ushort, byte[]>
        {
            { 0x1001, new byte[4] }, { 0x1101, new byte[4] }, { 0x1201, new byte[0] }, { 0x1301, new byte[0] }, { 0x1501, new byte[0] },
            { 0x1401, new byte[2] }, { 0x2002, new byte[0] }, { 0x2102, new byte[0] }, { 0x2202, new byte[0] }, { 0x3102, new byte[2] },
        };

        /// <summary>A command frame the host sent.</summary>
        public class Command
        {
            public int Channel;         // 0 = A (bootloader), 1 = B (application)
            public ushort Code;         // A: command byte; B: function << 8 | sub-function
            public byte[] Payload;
        }

        private class Reply
        {
            public ushort Status;
            public byte[] Data;
        }

        /// <summary>One FTDI channel of the device.</summary>
        public class Channel
        {
            public readonly int Index;
            public readonly string Description;
            public readonly string SerialNumber;
            internal FtdiDevice OpenedBy;
            internal FT_BIT_MODES BitMode;
            internal EventWaitHandle DataReceived;
            private readonly List<byte> toHost = new List<byte>();
            private readonly List<byte> fromHost = new List<byte>();

            internal Channel(int index, string serialNumber)
            {
                Index = index;
                Description = "uci module " + (char)('A' + index);
                SerialNumber = serialNumber;
            }

            internal int Available { get { lock (toHost) return toHost.Count; } }

            internal void Purge()
            {
                lock (toHost) toHost.Clear();
                lock (fromHost) fromHost.Clear();
            }

            internal int HostRead(byte[] buffer, int count)
            {
                lock (toHost)
                {
                    int n = Math.Min(count, toHost.Count);
                    toHost.CopyTo(0, buffer, 0, n);
                    toHost.RemoveRange(0, n);
                    return n;
                }
            }

            internal void Send(byte[] bytes)
            {
                lock (toHost) toHost.AddRange(bytes);
                DataReceived?.Set();
            }

            internal void HostWrite(byte[] buffer, int count)
            {
                lock (fromHost)
                {
                    for (int i = 0; i < count; i++) fromHost.Add(buffer[i]);
                    if (Index == 1 && BitMode == FT_BIT_MODES.FT_BIT_MODE_MPSSE)
                    {
                        Mpsse(fromHost);
                    }
                    else
                    {
                        byte[] frame;
                        while ((frame = TakeFrame()) != null)
                        {
                            if (Index == 0) BootloaderFrame(this, frame); else ApplicationFrame(this, frame);
                        }
                    }
                }
            }

            private byte[] TakeFrame()
            {
                if (fromHost.Count < 2) return null;
                int len = (fromHost[0] << 8) | fromHost[1];
                int total = Index == 0 ? len + 4 : len;      // A: length of command+payload; B: length of the whole frame
                if (total < (Index == 0 ? 5 : 6))
                {
                    fromHost.Clear();                         // not a frame: drop it
                    return null;
                }
                if (fromHost.Count < total) return null;
                byte[] frame = fromHost.GetRange(0, total).ToArray();
                fromHost.RemoveRange(0, total);
                return frame;
            }

            private void Mpsse(List<byte> bytes)
            {
                while (bytes.Count > 0)
                {
                    byte opcode = bytes[0];
                    if (opcode == 0x80 || opcode == 0x82)
                    {
                        if (bytes.Count < 3) return;
                        if (opcode == 0x82) HighPins = new[] { bytes[1], bytes[2] };
                        bytes.RemoveRange(0, 3);
                    }
                    else
                    {
                        bytes.RemoveAt(0);
                        Send(new byte[] { 0xFA, opcode });    // MPSSE "bad command" echo
                    }
                }
            }
        }

        private static readonly object sync = new object();
        private static Channel[] channels = new Channel[0];
        private static readonly Dictionary<int, Queue<Reply>> replies = new Dictionary<int, Queue<Reply>>();
        private static readonly List<Command> received = new List<Command>();

        /// <summary>Value and direction last written to the MPSSE high GPIO byte (reset and boot pins).</summary>
        public static byte[] HighPins { get; private set; } = new byte[2];

        public static bool Connected { get { return channels.Length > 0; } }

        public static void Plug(string serialNumber)
        {
            lock (sync)
            {
                channels = new[] { new Channel(0, serialNumber + "A"), new Channel(1, serialNumber + "B") };
                replies.Clear();
                received.Clear();
            }
        }

        public static void Unplug()
        {
            lock (sync)
            {
                channels = new Channel[0];
                replies.Clear();
            }
        }

        internal static Channel[] Channels()
        {
            lock (sync) return channels;
        }

        /// <summary>Queues the data the device answers to the next such command (status: J2534 status byte, warning bits).</summary>
        public static void QueueReply(int channel, ushort code, byte[] data, ushort status = 0)
        {
            lock (sync)
            {
                int key = channel << 16 | code;
                if (!replies.ContainsKey(key)) replies[key] = new Queue<Reply>();
                replies[key].Enqueue(new Reply { Status = status, Data = data });
            }
        }

        /// <summary>The command frames received since Plug (or the last ClearReceived).</summary>
        public static Command[] Received()
        {
            lock (sync) return received.ToArray();
        }

        public static void ClearReceived()
        {
            lock (sync) received.Clear();
        }

        private static Reply Dequeue(int channel, ushort code)
        {
            lock (sync)
            {
                Queue<Reply> queue;
                return replies.TryGetValue(channel << 16 | code, out queue) && queue.Count > 0 ? queue.Dequeue() : null;
            }
        }

        private static void Record(int channel, ushort code, byte[] payload)
        {
            lock (sync) received.Add(new Command { Channel = channel, Code = code, Payload = payload });
        }

        private static bool CrcOk(byte[] frame, int mode)
        {
            ushort crc = new WordTable().GetCrcArray(frame, frame.Length - 2, mode);
            return crc == ((frame[frame.Length - 2] << 8) | frame[frame.Length - 1]);
        }

        private static byte[] WithCrc(List<byte> frame, int mode)
        {
            ushort crc = new WordTable().GetCrcArray(frame.ToArray(), frame.Count, mode);
            frame.Add((byte)(crc >> 8));
            frame.Add((byte)crc);
            return frame.ToArray();
        }

        // Channel A: [len(2) = 1 + payload, command, payload, crc(2)] -> [len(2) = data, data, crc(2)]; data[0] = 0xE0 marks an error.
        private static void BootloaderFrame(Channel channel, byte[] frame)
        {
            byte command = frame[2];
            byte[] payload = new byte[frame.Length - 5];
            Array.Copy(frame, 3, payload, 0, payload.Length);
            byte[] data;
            if (!CrcOk(frame, 0x02))
            {
                data = new byte[] { 0xE0, command, 0x00, 0x26 };   // STATUS_EC_ERR_CHK_32
            }
            else
            {
                Record(0, command, payload);
                Reply reply = Dequeue(0, command);
                if (reply != null) data = reply.Data;
                else if (ReadCommandsA.Contains(command) || command == JumpToApplication) return;
                else data = new byte[] { command };
            }
            List<byte> answer = new List<byte> { (byte)(data.Length >> 8), (byte)data.Length };
            answer.AddRange(data);
            channel.Send(WithCrc(answer, 0x02));
        }

        // Channel B: [len(2) = whole frame, function, sub-function, payload, crc(2)]
        //         -> [len(2) = whole frame, status(2), function, sub-function, 0, 0, data, crc(2)]
        private static void ApplicationFrame(Channel channel, byte[] frame)
        {
            ushort code = (ushort)(frame[2] << 8 | frame[3]);
            byte[] payload = new byte[frame.Length - 6];
            Array.Copy(frame, 4, payload, 0, payload.Length);
            Reply reply;
            if (!CrcOk(frame, 0x00))
            {
                reply = new Reply { Status = 0x26, Data = new byte[0] };   // STATUS_EC_ERR_CHK_32
            }
            else
            {
                Record(1, code, payload);
                reply = Answer(code, payload);
                if (reply == null) return;
            }
            int len = 10 + reply.Data.Length;
            List<byte> answer = new List<byte> { (byte)(len >> 8), (byte)len, (byte)(reply.Status >> 8), (byte)reply.Status, frame[2], frame[3], 0, 0 };
            answer.AddRange(reply.Data);
            channel.Send(WithCrc(answer, 0x00));
        }

        private static Reply Answer(ushort code, byte[] payload)
        {
            Reply reply = Dequeue(1, code);
            if (reply != null) return reply;
            if (code == Ping) return new Reply { Data = payload };
            if (code == MultiCommand) return new Reply { Data = MultiCommandAnswer(payload) };
            if (NothingReceived.TryGetValue(code, out byte[] nothing))
            {
                Thread.Sleep(1);                                // a USB round trip, so that a polling host does not spin
                return new Reply { Data = nothing };
            }
            if (ReadCommandsB.Contains(code)) return null;
            return new Reply { Data = new byte[0] };
        }

        // Stack: [count(2)], per command [dataLen(2), repetitions(1), delay(3), function, sub-function, data]
        // Answer: [count(2)], per command [dataLen(2), function, sub-function, data]
        private static byte[] MultiCommandAnswer(byte[] stack)
        {
            List<byte> answer = new List<byte>();
            int count = 0, idx = 2;
            while (stack.Length >= 2 && idx + 8 <= stack.Length && count < ((stack[0] << 8) | stack[1]))
            {
                int dataLen = (stack[idx] << 8) | stack[idx + 1];
                ushort code = (ushort)(stack[idx + 6] << 8 | stack[idx + 7]);
                byte[] data = new byte[Math.Min(dataLen, stack.Length - idx - 8)];
                Array.Copy(stack, idx + 8, data, 0, data.Length);
                idx += 8 + data.Length;
                Record(1, code, data);
                Reply reply = Answer(code, data) ?? new Reply { Data = new byte[0] };
                answer.Add((byte)(reply.Data.Length >> 8));
                answer.Add((byte)reply.Data.Length);
                answer.Add((byte)(code >> 8));
                answer.Add((byte)code);
                answer.AddRange(reply.Data);
                count++;
            }
            answer.Insert(0, (byte)count);
            answer.Insert(0, (byte)(count >> 8));
            return answer.ToArray();
        }
    }
}
