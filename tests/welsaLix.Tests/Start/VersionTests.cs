using System.Text;
using FTD2XX_NET;
using welsaLix.Hardware.UCI.Base;
using welsaLix.ViewModels;
using Xunit;

namespace welsaLix.Tests.Start
{
    // The UCI API and the device stand-in are static: run with the other device tests, one after the other.
    [Collection("UCI device")]
    public class VersionTests : System.IDisposable
    {
        public void Dispose()
        {
            if (General.IsOpen)
            {
                General.CloseDevice();
            }
            UciDevice.Unplug();
        }

        // The version page: the firmware version comes from the connected tool, empty without one.
        [Fact]
        public void VersionModelReadsTheToolsFirmwareVersion()
        {
            var versions = new VersionModel();
            Assert.Equal(string.Empty, versions.FirmwareVersion);

            UciDevice.Plug("UC0003");
            UciDevice.QueueReply(0, (ushort)FtdiInterface.CommandResponseByte.CommandId_Identification, new byte[134]);
            Assert.Equal(0u, General.OpenDevice(out _));
            UciDevice.QueueReply(1, (ushort)FtdiInterface.CommandResponseByte.UNIT_INFO_GET_FW_VERSION, Encoding.ASCII.GetBytes("FW_2_17"));

            Assert.Equal("FW_2_17", versions.FirmwareVersion);
            Assert.False(string.IsNullOrEmpty(versions.HardwareApiVersion));
        }
    }
}
