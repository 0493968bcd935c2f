using welsaLix.Hardware.Global;
using welsaLix.Hardware.UCI.Communication;
using Xunit;
using Cmd = welsaLix.Hardware.UCI.Base.FtdiInterface.CommandResponseByte;

namespace welsaLix.Tests.Channels
{
    [Collection("UCI device")]
    public class Tp20Tests : UciChannelTest
    {
        [Fact]
        public void ChannelIsSetUpAndAMessageExchanged()
        {
            Queue(Cmd.IsChannelConnected, 0, 0, 0, 0);      // not connected yet
            Queue(Cmd.IsChannelConnected, 0, 0, 2, 2);      // connected after the setup

            Assert.Equal(0u, TP20.Connect(0x01, 0x01, 0x300, 0x0F, 1000));

            Assert.True(TP20.IsConnected);
            Assert.Equal(new byte[] { 0, 0, 0x03, 0x00, 0x0F, 0, 0x01, 0x01 }, Assert.Single(Sent(Cmd.SetupChannel)));

            Assert.Equal(0u, TP20.SendMessage(new TP20Message(new byte[] { 0x1A, 0x9B })));
            Assert.Equal(new byte[] { 0, 0, 0, 2, 0x1A, 0x9B }, Assert.Single(Sent(Cmd.SendMessageWithTp20)));

            Queue(Cmd.BlockingReceiveMessageWithTp20, 0x00, 0x03, 0x5A, 0x9B, 0x01);
            Assert.Equal(0u, TP20.ReadMessage(out TP20Message reply));
            Assert.Equal(new byte[] { 0x5A, 0x9B, 0x01 }, reply.Payload);

            Queue(Cmd.IsChannelConnected, 0, 0, 0, 0);
            Assert.Equal(0u, TP20.Disconnect(1000));
            Assert.False(TP20.IsConnected);
            Assert.Single(Sent(Cmd.CloseChannel));
        }

        [Fact]
        public void TimingOverridesSetTheirOwnParameter()
        {
            Assert.Equal(0u, TP20.SetT1Override(true, 10));
            Assert.Equal(0u, TP20.SetT3Override(false, 5));

            byte[][] sent = Sent(Cmd.SetConfiguration);
            Assert.Equal(new byte[] { 0, 0, 0, 6, 0, 0, 0, 100 | 0x80 }, sent[0]);   // OVERRIDE_T1, 100 µs units, active
            Assert.Equal(new byte[] { 0, 0, 0, 5, 0, 0, 0, 50 }, sent[1]);           // OVERRIDE_T3

            // 100 ms in the TP2.0 time format: units in bits 7-6 (10 = 10 ms), scale in bits 5-0
            Assert.Equal(0u, TP20.SetTiming100MicroSec(TP20.Parameter.T1, 1000));
            Assert.Equal(new byte[] { 0, 0, 0x80, 0x4C, 0, 0, 0, 0x80 | 10 }, Sent(Cmd.SetConfiguration)[2]);
        }
    }
}
