// UDS ReadMemoryByAddress (0x23) reader of General.UdsFirmwareReadMemoryByAddress (welsaLix.Hardware.Legacy), declared nowhere in the first commit; runs on IsoTp.
using System;
using System.Collections.Generic;
using System.Threading;
using welsaLix.Hardware.Global;
using welsaLix.Hardware.UCI.Communication;

namespace welsaLix.Hardware.Legacy
{
    public class Mode23Accelerated
    {
        private readonly uint canId;
        private readonly IsoTp.TargetStack stack;
        private readonly uint addressAndLengthFormatIdentifier;
        private readonly byte addressBytes;
        private byte interRequest_100us;

        /// <param name="canId">request CAN identifier</param>
        /// <param name="stack">ISO-TP stack (0 = A, 1 = B)</param>
        /// <param name="addressAndLengthFormatIdentifier">UDS ALFID: high nibble = size bytes, low nibble = address bytes</param>
        /// <param name="nbBytes">address bytes sent (low nibble of the ALFID when 0)</param>
        public Mode23Accelerated(uint canId, int stack, uint addressAndLengthFormatIdentifier, byte nbBytes)
        {
            this.canId = canId;
            this.stack = (IsoTp.TargetStack)stack;
            this.addressAndLengthFormatIdentifier = addressAndLengthFormatIdentifier & 0xFF;
            addressBytes = nbBytes != 0 ? nbBytes : (byte)(addressAndLengthFormatIdentifier & 0x0F);
        }

        public void SetInterRequestTiming(byte interRequest_100us)
        {
            this.interRequest_100us = interRequest_100us;
        }

        /// <summary>Reads startAddress..endAddress (inclusive); 0 or the ISO-TP error, 0x7F on a negative response.</summary>
        public uint ReadRange(uint startAddress, uint endAddress, out byte[] data)
        {
            List<byte> result = new List<byte>();
            data = new byte[0];
            int sizeBytes = (int)((addressAndLengthFormatIdentifier >> 4) & 0x0F);
            uint maxBlock = sizeBytes <= 1 ? 0xFEu : 0x800u;
            for (ulong address = startAddress; address <= endAddress;)
            {
                uint size = (uint)Math.Min(maxBlock, (ulong)endAddress - address + 1);
                List<byte> request = new List<byte> { 0x23, (byte)addressAndLengthFormatIdentifier };
                request.AddRange(Helper.ValueToByte((uint)address, addressBytes));
                request.AddRange(Helper.ValueToByte(size, sizeBytes));
                uint ret = IsoTp.SendMessage(new IsoTpMessage(canId, request.ToArray(), true), stack);
                if (ret != 0)
                {
                    return ret;
                }
                IsoTpMessage response;
                do
                {
                    ret = IsoTp.ReadMessage(out response, stack);
                    if (ret != 0)
                    {
                        return ret;
                    }
                }
                while (response.Payload.Length == 3 && response.Payload[0] == 0x7F && response.Payload[2] == 0x78);
                if (response.Payload.Length == 0 || response.Payload[0] != 0x63 || response.Payload.Length - 1 != size)
                {
                    ErrorType.LastError = "ReadMemoryByAddress at 0x" + address.ToString("X") + ": response " + BitConverter.ToString(response.Payload);
                    return 0x7F;
                }
                for (int i = 1; i < response.Payload.Length; i++)
                {
                    result.Add(response.Payload[i]);
                }
                address += size;
                if (interRequest_100us != 0)
                {
                    Thread.Sleep((interRequest_100us + 9) / 10);
                }
            }
            data = result.ToArray();
            return 0;
        }
    }
}
