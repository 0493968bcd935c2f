using System.Text;
using welsaLix.Hardware.Global;
using welsaLix.Hardware.UCI.Communication;
using Xunit;
using Cmd = welsaLix.Hardware.UCI.Base.FtdiInterface.CommandResponseByte;

namespace welsaLix.Tests.Channels
{
    [Collection("UCI device")]
    public class ScriptingLoggerTests : UciChannelTest
    {
        [Theory]
        [InlineData(0xCBF43926u, 0u)]                                  // CRC-32 of "123456789"
        [InlineData(0xCBF43927u, ErrorType.USB_OPERATION_UPDATE_FAILED)]
        public void ScriptIsUploadedAndCheckedByItsCrc32(uint deviceCrc, uint expected)
        {
            byte[] script = Encoding.ASCII.GetBytes("123456789");
            Queue(Cmd.SCRIPT_INTEGRITY, Helper.ValueToByte(deviceCrc, 4));

            Assert.Equal(expected, Scripting.UploadScript(script));

            Assert.Single(Sent(Cmd.SCRIPT_RESET));
            Assert.Equal(Encoding.ASCII.GetBytes("\0\0\0\t123456789"), Assert.Single(Sent(Cmd.SCRIPT_REGISTER)));
        }

        [Fact]
        public void ScriptRunsWithArgumentsAndStops()
        {
            Queue(Cmd.SCRIPT_EXECUTE, 0, 0, 0, 0, 0x55, 0xAA);

            Assert.Equal(0u, Scripting.ExecuteScript(out ErrorType.J2534_Status status, 0x0102, out byte[] result, 0, new byte[] { 0x7E }));
            Assert.Equal(0u, Scripting.StopScript());

            Assert.Equal(ErrorType.J2534_Status.STATUS_NOERROR, status);
            Assert.Equal(new byte[] { 0x55, 0xAA }, result);
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0x01, 0x02, 0x7E }, Assert.Single(Sent(Cmd.SCRIPT_EXECUTE)));   // interval, sub-function, arguments
            Assert.Single(Sent(Cmd.SCRIPT_STOP));
            // a signature must be 256 bytes
            Assert.Equal(ErrorType.RSA_INCORRECT_SIGN, Scripting.UploadAndCheckSignature(new byte[128]));
        }

        [Fact]
        public void LoggerIsConfiguredAndItsMode23GroupsRead()
        {
            Assert.Equal(0u, Datalogger.set_transport_layer(0x7E0, Datalogger.Comm_layer.ISOTP_NORM));
            Datalogger.set_crypto_param(false, 0);
            Assert.Equal(0u, Datalogger.UDS_log_mode_22(new uint[] { 0xF40C }));

            Datalogger.mode_23_cfg cfg = new Datalogger.mode_23_cfg
            {
                max_addr_distance = 16,
                request_addr = new[] { new Datalogger.mode_23_address { address = 0x1000, size = 2 }, new Datalogger.mode_23_address { address = 0x1004, size = 4 } },
            };
            Queue(Cmd.LOGGER_RES);                          // prepare: acknowledged
            Queue(Cmd.LOGGER_RES, 0x10, 0x17, 0, 1, 0,      // groups: one group, last
                0, 0, 0x10, 0x00, 0, 0, 0, 8, 0, 0, 0, 2,
                0, 0, 0x10, 0x00, 0, 0, 0, 0, 0, 0, 0, 2,
                0, 0, 0x10, 0x04, 0, 0, 0, 4, 0, 0, 0, 4);
            Assert.Equal(0u, Datalogger.logger_prepare_mode_23(cfg, out Datalogger.mode_23_groups[] groups));

            byte[][] sent = Sent(Cmd.LOGGER_RES);
            Assert.Equal(new byte[] { 0x10, 0x00, 0, 0, 0x07, 0xE0, 0, 0, 1 }, sent[0]);    // identify: id, layer, ext. address, padding
            Assert.Equal(new byte[] { 0x10, 0x12, 1, 0, 0, 0, 0xF4, 0x0C }, sent[1]);      // UDS 22: count, flags, identifiers
            Assert.Equal(new byte[] { 0x10, 0x16, 2, 0, 0, 16, 0, 0, 0x10, 0x00, 0, 0, 0, 2, 0, 0, 0x10, 0x04, 0, 0, 0, 4 }, sent[2]);
            Assert.Equal(new byte[] { 0x10, 0x17, 0 }, sent[3]);
            Datalogger.mode_23_groups group = Assert.Single(groups);
            Assert.Equal(0x1000u, group.address_base);
            Assert.Equal(8u, group.total_size);
            Assert.Equal(new uint[] { 4, 4 }, new[] { group.AOS[1].Offset, group.AOS[1].sizex });
        }
    }
}
