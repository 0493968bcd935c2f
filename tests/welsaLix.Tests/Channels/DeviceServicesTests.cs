using System.Linq;
using FTD2XX_NET;
using welsaLix.Hardware.Global;
using welsaLix.Hardware.UCI.Base;
using Xunit;
using Cmd = welsaLix.Hardware.UCI.Base.FtdiInterface.CommandResponseByte;

namespace welsaLix.Tests.Channels
{
    // Periodic tasks and debug chronometers, the bootloader's identification and firmware hash, software reset of all channels.
    [Collection("UCI device")]
    public class DeviceServicesTests : UciChannelTest
    {
        [Fact]
        public void PeriodicTasksAndChronometersAreControlledAndRead()
        {
            Assert.Equal(0u, InternalSettings.StartPeriodicTasks());
            Assert.Equal(0u, InternalSettings.StopPeriodicTasks(true));
            Assert.Equal(0u, InternalSettings.DebugChrono100usEnable(2, true));
            Assert.Equal(new[] { new byte[] { 1 }, new byte[] { 0, 1 } }, Sent(Cmd.PERIODIC_TASKS_CTRL));
            Assert.Equal(new byte[] { 1, 2, 1 }, Assert.Single(Sent(Cmd.DEBUG_CHRONO_CONTROL)));

            // [count, trace size], per chronometer [counter, over-counter, message, trace], then two CRC words
            Queue(Cmd.DEBUG_CHRONO_CONTROL, 1, 2, 0, 0, 0, 10, 0, 0, 0, 0, 0, 0, 0, 3, (byte)'O', (byte)'K', 0, 0, 0, 0x30, 0, 0, 0, 0x03);
            Assert.Equal(0u, InternalSettings.DebugChrono100usGet(out string chronos));
            Assert.Contains("Chrono100us[0]", chronos);
            Assert.Contains("Counter             : 10", chronos);
            Assert.Contains("Trace               : OK", chronos);
            Assert.Contains("Global CRC : 51", chronos);
        }

        [Fact]
        public void BootloaderIdentifiesTheDeviceAndHashesItsFirmware()
        {
            byte[] identification = new byte[134];
            identification[132] = 0x12;
            identification[133] = 0x34;
            UciDevice.QueueReply(0, (ushort)Cmd.CommandId_Identification, identification);
            byte[] hashReply = { 0xF2, 0x0C, 0x00, 0x96, 0xE0, 0x00, 0x00, 0x5C, 0xD1, 0xAD, 0xF8, 0xC2, 0x20, 0x03, 0x6F, 0x94, 0x00, 0x00, 0x00 };
            UciDevice.QueueReply(0, (ushort)Cmd.CommandId_FirmwareHash, hashReply);

            Assert.Equal(0u, Bootloader.Identification());
            Assert.Equal(0u, Bootloader.GetFirmwareHash(0x0C, out string hash));

            Assert.Equal(0x18999699u, Bootloader.SerialNumber);     // CRC-32 of the serial-number bytes
            Assert.Equal("96E000005CD1ADF8C220036F94000000", hash);
            Assert.Equal(new byte[] { 0x0C }, UciDevice.Received().Single(c => c.Channel == 0 && c.Code == (ushort)Cmd.CommandId_FirmwareHash).Payload);

            UciDevice.QueueReply(0, (ushort)Cmd.CommandId_FirmwareHash, hashReply);
            Assert.Equal(0u, Bootloader.CheckUpdateNeeded(out bool updateNeeded));
            Assert.False(updateNeeded);     // the firmware carries the expected hash
        }

        [Fact]
        public void ConnectResetsAllChannels()
        {
            Assert.Equal(0u, General.Connect());
            Assert.Equal(0u, General.SoftwareReset());

            Assert.Equal(11, Initialization.initList.Count);       // rebuilt, not appended to
            Assert.Contains(UciDevice.Received(), c => c.Channel == 0 && c.Code == (ushort)Cmd.CommandId_Jump);
            Assert.Equal(new byte[] { 0, 0, 0, 0x3C, 0, 0, 0, 75 }, Sent(Cmd.ISOTP_A_SET_CONFIG)[0]);         // remaining-bytes timeout
            Assert.Equal(new byte[] { 0, 0, 0x80, 0x4C, 0, 0, 0x01, 0x2C }, Sent(Cmd.TP20_A_SET_CONFIG)[0]);  // T1 = 300
            foreach (Cmd clear in new[] { Cmd.ACAN_CLEAR_RX, Cmd.BCAN_CLEAR_RX, Cmd.ISOTP_A_CLEAR_RX_BUFFER, Cmd.ISOTP_B_CLEAR_RX_BUFFER,
                Cmd.TP20_A_CLEAR_RX_BUFFER, Cmd.UART_CAN_CLEAR_RX_BUFFER, Cmd.UART_KLINE_CLEAR_RX_BUFFER, Cmd.UART_GPIO_CLEAR_RX_BUFFER })
            {
                Assert.Equal(2, Sent(clear).Length);
            }
            Assert.Equal(2, Sent(Cmd.BCAN_STOP_PERIOD_MSG).Length);                       // periodic messages of bus B stopped on bus B
        }
    }
}
