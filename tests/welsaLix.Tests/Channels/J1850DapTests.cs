using System.Collections.Generic;
using welsaLix.Hardware.Global;
using welsaLix.Hardware.UCI.Communication;
using Xunit;
using Cmd = welsaLix.Hardware.UCI.Base.FtdiInterface.CommandResponseByte;

namespace welsaLix.Tests.Channels
{
    [Collection("UCI device")]
    public class J1850DapTests : UciChannelTest
    {
        [Theory]
        [InlineData(0x58, 0u)]
        [InlineData(0x59, (uint)ErrorType.J2534_Status.ERR_INVALID_MSG)]
        public void J1850MessageIsSentAndTheReplysCrcChecked(byte crc, uint expected)
        {
            Assert.Equal(0u, J1850.InitializeMode(J1850.J1850_mode.VPW));
            J1850Message request = new J1850Message { Priority = 3, Header3Bytes = true, Tgt = 0x6A, Src = 0xF1, data = new byte[] { 0x01, 0x00 } };
            Assert.Equal(0u, J1850.send_message(request));

            Assert.Equal(new byte[] { 0 }, Assert.Single(Sent(Cmd.J1850_INIT)));
            Assert.Equal(new byte[] { 0, 2, 1, 0x68, 0x6A, 0xF1, 0x01, 0x00 }, Assert.Single(Sent(Cmd.J1850_TX)));

            // [length (2), header, target, source, data, CRC]
            Queue(Cmd.J1850_RX, 0, 10, 0x48, 0x6B, 0x10, 0x41, 0x00, 0xBE, 0x1F, 0xB8, 0x10, crc);
            Assert.Equal(expected, J1850.read_message(out J1850Message reply));
            if (expected == 0)
            {
                Assert.Equal(2, reply.Priority);
                Assert.Equal(0x6B, reply.Tgt);
                Assert.Equal(0x10, reply.Src);
                Assert.Equal(new byte[] { 0x41, 0x00, 0xBE, 0x1F, 0xB8, 0x10 }, reply.data);
            }
        }

        [Fact]
        public void DapTelegramsAndBlocksReachTheTargetPort()
        {
            Assert.Equal(0u, DAP.init(1000000, 50));
            Assert.Equal(0u, DAP.load_singledata(0x12, new byte[] { 0x01, 0x02 }));
            Assert.Equal(0u, DAP.write_block(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 0x80000000, 2));

            Assert.Equal(new byte[] { 0x00, 0x0F, 0x42, 0x40, 50 }, Assert.Single(Sent(Cmd.DAP_INIT_REQ)));
            Assert.Equal(new byte[] { 0x12, 0xFF, 0x02, 0x01 }, Assert.Single(Sent(Cmd.DAP_CMD_REQ)));      // data swapped to MSB first
            Assert.Equal(new byte[] { 0, 0, 2, 1, 0x80, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8 }, Assert.Single(Sent(Cmd.DAP_BLOCK_WR_REQ)));

            Queue(Cmd.DAP_RX_REQ, 12, 0xAB, 0xC0);         // 12 bits
            Assert.Equal(0u, DAP.rx(out byte[] word));
            Assert.Equal(new byte[] { 0xAB, 0x0C }, word);  // the remaining 4 bits aligned to the LSB
        }
    }
}
