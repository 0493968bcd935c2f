// Stand-in for FTDI's managed D2XX driver (FTD2XX_NET): only the members FtdiInterface calls, backed by the UciDevice stand-in.
using System;
using System.Threading;

namespace FTD2XX_NET
{
    public enum FT_STATUS
    {
        FT_OK = 0,
        FT_DEVICE_NOT_FOUND = 2,
        FT_DEVICE_NOT_OPENED = 3,
        FT_INVALID_PARAMETER = 6,
        FT_OTHER_ERROR = 18,
    }

    public enum FT_DATA_BITS { FT_BITS_8 = 8 }
    public enum FT_STOP_BITS { FT_STOP_BITS_1 = 0 }
    public enum FT_PARITY { FT_PARITY_NONE = 0 }
    public enum FT_FLOW_CONTROL { FT_FLOW_NONE = 0 }
    [Flags] public enum FT_PURGE { FT_PURGE_RX = 1, FT_PURGE_TX = 2 }
    [Flags] public enum FT_EVENTS { FT_EVENT_RXCHAR = 1 }
    public enum FT_BIT_MODES { FT_BIT_MODE_RESET = 0x00, FT_BIT_MODE_MPSSE = 0x02 }

    /// <summary>One channel of an FTDI chip, opened by serial number.</summary>
    public class FtdiDevice
    {
        public class FtdiDeviceInfo
        {
            public string Description;
            public string SerialNumber;
        }

        /// <summary>The stand-in's own version (1.00.00, as 0x00MMmmpp), reported as driver and library version.</summary>
        private const uint StandInVersion = 0x00010000;

        private UciDevice.Channel channel;

        public bool IsOpen { get { return channel != null && channel.OpenedBy == this && UciDevice.Connected; } }

        public FT_STATUS GetNumberOfDevices(ref uint count)
        {
            count = (uint)UciDevice.Channels().Length;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FtdiDeviceInfo[] list)
        {
            UciDevice.Channel[] channels = UciDevice.Channels();
            if (list.Length < channels.Length)
            {
                return FT_STATUS.FT_INVALID_PARAMETER;
            }
            for (int i = 0; i < channels.Length; i++)
            {
                list[i] = new FtdiDeviceInfo { Description = channels[i].Description, SerialNumber = channels[i].SerialNumber };
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialNumber)
        {
            foreach (UciDevice.Channel c in UciDevice.Channels())
            {
                if (c.SerialNumber == serialNumber)
                {
                    if (c.OpenedBy != null && c.OpenedBy != this)
                    {
                        return FT_STATUS.FT_DEVICE_NOT_OPENED;
                    }
                    channel = c;
                    c.OpenedBy = this;
                    return FT_STATUS.FT_OK;
                }
            }
            return FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        private FT_STATUS Check()
        {
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS ResetDevice()
        {
            if (Check() != FT_STATUS.FT_OK) return Check();
            channel.Purge();
            channel.BitMode = FT_BIT_MODES.FT_BIT_MODE_RESET;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetBaudRate(uint baudRate) { return Check(); }

        public FT_STATUS SetDataCharacteristics(FT_DATA_BITS dataBits, FT_STOP_BITS stopBits, FT_PARITY parity) { return Check(); }

        public FT_STATUS SetFlowControl(FT_FLOW_CONTROL flowControl, byte xon, byte xoff) { return Check(); }

        public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout) { return Check(); }

        public FT_STATUS SetLatency(byte latency) { return Check(); }

        public FT_STATUS GetDriverVersion(ref uint version)
        {
            version = StandInVersion;
            return Check();
        }

        public FT_STATUS GetLibraryVersion(ref uint version)
        {
            version = StandInVersion;
            return Check();
        }

        public FT_STATUS Purge(FT_PURGE mask)
        {
            if (Check() != FT_STATUS.FT_OK) return Check();
            if ((mask & FT_PURGE.FT_PURGE_RX) != 0)
            {
                channel.Purge();
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetWaitEvent(FT_EVENTS events, EventWaitHandle handle)
        {
            if (Check() != FT_STATUS.FT_OK) return Check();
            channel.DataReceived = (events & FT_EVENTS.FT_EVENT_RXCHAR) != 0 ? handle : null;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetEventStatus(ref FT_EVENTS events)
        {
            if (Check() != FT_STATUS.FT_OK) return Check();
            events = channel.Available > 0 ? FT_EVENTS.FT_EVENT_RXCHAR : 0;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            if (channel != null && channel.OpenedBy == this)
            {
                channel.OpenedBy = null;
                channel.Purge();
            }
            channel = null;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetBitMode(byte mask, FT_BIT_MODES mode)
        {
            if (Check() != FT_STATUS.FT_OK) return Check();
            channel.BitMode = mode;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Write(byte[] buffer, int count, ref int written)
        {
            written = 0;
            if (Check() != FT_STATUS.FT_OK) return Check();
            channel.HostWrite(buffer, count);
            written = count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetQueueStatus(ref int available)
        {
            if (Check() != FT_STATUS.FT_OK) return Check();
            available = channel.Available;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Read(byte[] buffer, int count, ref int read)
        {
            read = 0;
            if (Check() != FT_STATUS.FT_OK) return Check();
            read = channel.HostRead(buffer, count);
            return FT_STATUS.FT_OK;
        }
    }
}
