using System.Linq;
using welsaLix.Hardware.Global;
using welsaLix.Hardware.UCI.Communication;
using Xunit;
using Cmd = welsaLix.Hardware.UCI.Base.FtdiInterface.CommandResponseByte;
using Spec = welsaLix.Hardware.Global.UartMessage.FormatSpecification;

namespace welsaLix.Tests.Channels
{
    // K-line UART (ISO 14230), the same over the CAN pins and over GPIO.
    [Collection("UCI device")]
    public class UartTests : UciChannelTest
    {
        private const uint High = 0x80000000;
        // 5-baud address 0x33, LSB first: start bit (low), 1,1,0,0,1,1,0,0, stop bit (high); 200 ms a bit
        private static readonly uint[] FiveBaud33 = { 200000, High + 200000, High + 200000, 200000, 200000, High + 200000, High + 200000, 200000, 200000, High + 200000 };

        // Init command: baud rate, inter-byte time, 3 zero bytes, pattern count, patterns (4 bytes each), 0, 0, message length (2), message
        private static uint[] Patterns(byte[] init)
        {
            return Enumerable.Range(0, init[11]).Select(i => Helper.GetUInt32(init, (uint)(12 + 4 * i))).ToArray();
        }

        private static byte[] InitMessage(byte[] init)
        {
            return init.Skip(12 + 4 * init[11] + 4).ToArray();
        }

        [Fact]
        public void KlineWakesUpWithFiveBaudAndFastInitPatterns()
        {
            UART_KLINE.SetSignalMode(UART_KLINE.SIGNAL_MODE.OverKline);
            UartMessage startCommunication = new UartMessage(Spec.Iso14230_LenAddress) { Payload = new byte[] { 0x81 }, Target = 0x33, Source = 0xF1 };

            Assert.Equal(0u, UART_KLINE.Initialize(10400, 0, UART_KLINE.convert_address_to_pattern(0x33, 5)));
            Assert.Equal(0u, UART_KLINE.Initialize(10400, 0, UART_KLINE.PatternFastInit, startCommunication));

            byte[][] sent = Sent(Cmd.UART_KLINE_INIT_cmd);
            Assert.Equal(10400u, Helper.GetUInt32(sent[1], 0));
            Assert.Equal(FiveBaud33, Patterns(sent[0]).Take(10));
            Assert.Equal(UART_KLINE.PatternFastInit, Patterns(sent[1]));
            Assert.Equal(new byte[] { 0x81, 0x33, 0xF1, 0x81, 0x26 }, InitMessage(sent[1]));   // format, target, source, service, sum
        }

        [Theory]
        [InlineData(0x3B, 0u)]
        [InlineData(0x3C, (uint)UartMessageErrorCode.ERR_UART_BAD_CHECKSUM)]
        public void KlineIso14230MessageIsFramedAndItsReplyChecked(byte checksum, uint expected)
        {
            UART_KLINE.SetSignalMode(UART_KLINE.SIGNAL_MODE.OverKline);
            UartMessage request = new UartMessage(Spec.Iso14230_LenAddress) { Payload = new byte[] { 0x21, 0x01 }, Target = 0x10, Source = 0xF1 };

            Assert.Equal(0u, UART_KLINE.SendMessage(request));
            Assert.Equal(new byte[] { 0x82, 0x10, 0xF1, 0x21, 0x01, 0xA5 }, Assert.Single(Sent(Cmd.UART_KLINE_SEND_MSG_cmd)));

            Queue(Cmd.UART_KLINE_READ_MSG_cmd, 0x83, 0xF1, 0x10, 0x61, 0x01, 0x55, checksum);   // format, target, source, payload, sum
            Assert.Equal(expected, UART_KLINE.ReadMessage(out UartMessage reply, Spec.Iso14230_LenAddress, 500));
            Assert.Equal(new byte[] { 0x61, 0x01, 0x55 }, reply.Payload);
            Assert.Equal(0xF1, reply.Target);
            Assert.Equal(0x10, reply.Source);
        }

        [Theory]
        [InlineData(0x7F, 0u)]
        [InlineData(0x80, (uint)ErrorCode.UART_CAN_INVALID_CHECK_SUM)]
        public void UartOverCanPinsUsesItsOwnCommands(byte checksum, uint expected)
        {
            UART_CAN.SetSignalMode(UART_CAN.SIGNAL_MODE.OverCan);

            Assert.Equal(0u, UART_CAN.Initialize(10400, 0, UART_CAN.convert_address_to_pattern(0x33, 5)));
            Assert.Equal(FiveBaud33, Patterns(Assert.Single(Sent(Cmd.UART_CAN_INIT))));

            Assert.Equal(0u, UART_CAN.SendMessage(new UartMessage(Spec.Iso14230) { Payload = new byte[] { 0x3E } }));
            Assert.Equal(new byte[] { 0x01, 0x3E, 0x3F }, Assert.Single(Sent(Cmd.UART_CAN_TX)));

            Queue(Cmd.UART_CAN_RX, 0x01, 0x7E, checksum);
            Assert.Equal(expected, UART_CAN.ReadMessage(out UartMessage reply, Spec.Iso14230, 500));
            Assert.Equal(new byte[] { 0x7E }, reply.Payload);
        }

        [Fact]
        public void UartOverGpioInitializesSendsAndReads()
        {
            UART_GPIO.SetSignalMode(UART_GPIO.SIGNAL_MODE.OverGpio);

            Assert.Equal(0u, UART_GPIO.Initialize(10400, 0, UART_GPIO.convert_address_to_pattern(0x33, 5)));
            Assert.Equal(FiveBaud33, Patterns(Assert.Single(Sent(Cmd.UART_GPIO_INIT))).Take(10));

            Assert.Equal(0u, UART_GPIO.SendMessage(new UartMessage(Spec.Iso14230_NoLenNoAddress) { Payload = new byte[] { 0x3E } }));
            Assert.Equal(new byte[] { 0x00, 0x01, 0x3E, 0x3F }, Assert.Single(Sent(Cmd.UART_GPIO_TX)));

            Queue(Cmd.UART_GPIO_RX, 0x00, 0x01, 0x7E, 0x7F);       // format (no address, length byte follows), length, payload, sum
            Assert.Equal(0u, UART_GPIO.ReadMessage(out UartMessage reply, Spec.Iso14230_NoLenNoAddress, 500));
            Assert.Equal(new byte[] { 0x7E }, reply.Payload);
        }
    }
}
