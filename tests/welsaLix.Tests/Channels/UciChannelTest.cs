using System;
using System.Linq;
using FTD2XX_NET;
using welsaLix.Hardware.UCI.Base;

namespace welsaLix.Tests.Channels
{
    /// <summary>
    /// Plugs the device stand-in and opens it as the program does (General.OpenDevice: bootloader identification,
    /// firmware hash). The UCI API and the device are static: these tests share the "UCI device" collection.
    /// </summary>
    public abstract class UciChannelTest : IDisposable
    {
        protected UciChannelTest()
        {
            UciDevice.Plug("UC0005");
            UciDevice.QueueReply(0, (ushort)FtdiInterface.CommandResponseByte.CommandId_Identification, new byte[134]);
            UciDevice.QueueReply(0, (ushort)FtdiInterface.CommandResponseByte.CommandId_FirmwareHash, new byte[1]);
            if (General.OpenDevice() != 0)
            {
                throw new InvalidOperationException("device stand-in did not open: " + General.ErrorDescription);
            }
            UciDevice.ClearReceived();
        }

        public void Dispose()
        {
            General.CloseDevice();
            UciDevice.Unplug();
        }

        protected static void Queue(FtdiInterface.CommandResponseByte code, params byte[] data)
        {
            UciDevice.QueueReply(1, (ushort)code, data);
        }

        /// <summary>Payloads of the application commands received with this code, in order.</summary>
        protected static byte[][] Sent(FtdiInterface.CommandResponseByte code)
        {
            return UciDevice.Received().Where(c => c.Channel == 1 && c.Code == (ushort)code).Select(c => c.Payload).ToArray();
        }
    }
}
