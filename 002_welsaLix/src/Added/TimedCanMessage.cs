using System;
using welsaLix.Hardware.Global;

namespace welsaLix.ViewModels
{
    /// <summary>A CAN frame seen by the bus monitor (CanLoggerModel): when it came, how often its ID came and its cycle times.</summary>
    public class TimedCanMessage
    {
        private readonly byte[] payload;

        public TimedCanMessage(CanMessage message, double time)
        {
            Id = message.Identifier;
            payload = message.Payload ?? new byte[0];
            Time = time;
        }

        public uint Id { get; private set; }

        /// <summary>Milliseconds since the monitor started.</summary>
        public double Time { get; private set; }

        /// <summary>Frames of this ID so far.</summary>
        public int Count { get; set; }

        /// <summary>Milliseconds since the previous frame of this ID.</summary>
        public double CurrentCycleTime { get; set; }

        /// <summary>The last three cycle times of this ID.</summary>
        public double[] AveragesTab { get; set; } = new double[3];

        /// <summary>17 bytes: ID (4, little-endian), length (1), 8 data bytes (zero-padded), time in ms (4, little-endian).</summary>
        public byte[] ToArray()
        {
            byte[] record = new byte[17];
            BitConverter.GetBytes(Id).CopyTo(record, 0);
            int length = Math.Min(payload.Length, 8);
            record[4] = (byte)length;
            Array.Copy(payload, 0, record, 5, length);
            BitConverter.GetBytes((uint)Time).CopyTo(record, 13);
            return record;
        }
    }
}
