using System;
using System.Linq;
using FTD2XX_NET;
using welsaLix.Hardware.Global;
using welsaLix.Hardware.UCI.Base;
using welsaLix.Hardware.UCI.Communication;
using Xunit;

namespace welsaLix.Tests.Hardware
{
    // The UCI API and the device stand-in are static: these tests run one after the other.
    [Collection("UCI device")]
    public class UciDeviceTests : IDisposable
    {
        private const ushort Identification = (ushort)FtdiInterface.CommandResponseByte.CommandId_Identification;

        public void Dispose()
        {
            if (General.IsOpen)
            {
                General.CloseDevice();
            }
            UciDevice.Unplug();
        }

        // Plugs the device and queues the bootloader's identification answer (serial-number bytes at 130..131 after a 2-byte header).
        private static byte[] PlugWithIdentification(string serial)
        {
            UciDevice.Plug(serial);
            byte[] identification = new byte[134];
            byte[] sn = { 0x12, 0x34 };
            Array.Copy(sn, 0, identification, 132, 2);
            UciDevice.QueueReply(0, Identification, identification);
            return sn;
        }

        private static void Open()
        {
            PlugWithIdentification("UC0001");
            Assert.Equal(0u, General.OpenDevice(out _));
            UciDevice.ClearReceived();
        }

        [Fact]
        public void UpdateOpensTheInterfaceAndReportsTheSerialNumber()
        {
            byte[] sn = PlugWithIdentification("UC4711");
            InterfaceStatus status = new InterfaceStatus();

            status.Update(false);

            Assert.True(General.InterfaceReady);
            Assert.False(General.FirmwareUpdateRequired);
            Assert.Equal("UC4711B", FtdiInterface.FtdiSerialNumber);
            Assert.Equal(new Crc32().ComputeChecksum(sn), status.SerialNumber);
            Assert.Contains(UciDevice.Received(), c => c.Channel == 0 && c.Code == Identification);

            // closing resets the device through the MPSSE pins of channel B (Bootloader.HardwareReset)
            Assert.Equal(0u, General.CloseDevice());
            Assert.False(FtdiInterface.IsInterfaceOpened(1));
            Assert.Equal(new byte[] { 0x00, 0x00 }, UciDevice.HighPins);
        }

        [Fact]
        public void StatusLoopStartsTheApplicationAndReadsTheVoltages()
        {
            PlugWithIdentification("UC0002");
            InterfaceStatus status = new InterfaceStatus();
            byte[] adc = new byte[30];
            adc[2 * 6] = 0x30; adc[2 * 6 + 1] = 0xD4;                         // VJACK 12500 mV
            UciDevice.QueueReply(1, (ushort)FtdiInterface.CommandResponseByte.GPIO_GET_ADC, adc);

            status.Update(false);                                            // open, identify
            status.Update(false);                                            // jump, software reset, ping
            Assert.True(General.ApplicationStarted, General.ErrorDescription);
            status.Update(false);                                            // voltages

            Assert.False(General.CloseRequested);
            Assert.Equal(12.5, status.ControlUnitVoltage);
            Assert.Contains(UciDevice.Received(), c => c.Channel == 0 && c.Code == UciDevice.JumpToApplication);
            Assert.Contains(UciDevice.Received(), c => c.Code == (ushort)FtdiInterface.CommandResponseByte.ISOTP_A_SET_CONFIG
                && Helper.GetUInt32(c.Payload, 0) == (uint)IsoTp.Parameter.RemainingBytesTimeout && Helper.GetUInt32(c.Payload, 4) == 75);
        }

        [Fact]
        public void CanFramesReachTheDeviceAndComeBack()
        {
            Open();

            Assert.Equal(0u, CAN.SendMessage(new CanMessage(0x7E0, new byte[] { 0x02, 0x10, 0x03 }, false), 1000, 0));

            UciDevice.Command sent = UciDevice.Received().Single();
            Assert.Equal((ushort)FtdiInterface.CommandResponseByte.CmdCanSend_Response, sent.Code);
            Assert.Equal(1, Helper.GetUInt16(sent.Payload, 2));                 // one frame
            Assert.Equal(0x7E0u, Helper.GetUInt32(sent.Payload, 4));
            Assert.Equal(new byte[] { 3, 0x02, 0x10, 0x03 }, sent.Payload.Skip(8).ToArray());

            // [frame type, count, id, length, payload]
            UciDevice.QueueReply(1, (ushort)FtdiInterface.CommandResponseByte.CmdCanPrtcDataReq_Response,
                new byte[] { 0, 0, 0, 1, 0, 0, 0x07, 0xE8, 3, 0x02, 0x50, 0x03 });
            Assert.Equal(0u, CAN.ReadMessage(out CanMessage received, 1000, 0));
            Assert.Equal(0x7E8u, received.Identifier);
            Assert.Equal(new byte[] { 0x02, 0x50, 0x03 }, received.Payload);

            // nothing received: the read polls until its timeout, as on a quiet bus
            Assert.Equal((uint)ErrorType.J2534_Status.ERR_BUFFER_EMPTY, CAN.ReadMessage(out _, 100, 0));
        }

        [Fact]
        public void IsoTpRequestAndReplyPassThrough()
        {
            Open();
            byte[] request = { 0x22, 0xF1, 0x90 };

            Assert.Equal(0u, IsoTp.SendMessage(new IsoTpMessage(0x7E0, request, true)));

            UciDevice.Command sent = UciDevice.Received().Single();
            Assert.Equal((ushort)FtdiInterface.CommandResponseByte.ISOTP_A_TX, sent.Code);
            Assert.Equal(0x7E0u, Helper.GetUInt32(sent.Payload, 0));
            Assert.Equal(3, Helper.GetUInt16(sent.Payload, 6));
            Assert.Equal(request, sent.Payload.Skip(8).ToArray());

            byte[] reply = { 0x62, 0xF1, 0x90, 0x57, 0x30, 0x4C };
            UciDevice.QueueReply(1, (ushort)FtdiInterface.CommandResponseByte.ISOTP_A_RX,
                new byte[] { 0, 0, 0x07, 0xE8, 1, 0, 0, (byte)reply.Length }.Concat(reply).ToArray());
            Assert.Equal(0u, IsoTp.ReadMessage(out IsoTpMessage received));
            Assert.Equal(0x7E8u, received.Identifier);
            Assert.Equal(reply, received.Payload);

            // nothing received: 16 (J2534 ERR_BUFFER_EMPTY), the "no response" code of CustomOverCAN
            Assert.Equal(16u, IsoTp.ReadMessage(out _, 100));
        }

        [Fact]
        public void OpeningWithoutDeviceFailsWithTheCodesText()
        {
            UciDevice.Unplug();
            InterfaceStatus status = new InterfaceStatus();

            status.Update(false);

            Assert.False(General.InterfaceReady);
            Assert.Equal(0u, status.SerialNumber);
            Assert.Equal(5u, General.OpenDevice());
            Assert.StartsWith("R:", General.ErrorDescription);
            Assert.Contains("Open - FTDiChip-CD Interface not found! Please check the USB-link", General.ErrorDescription);
        }
    }
}
