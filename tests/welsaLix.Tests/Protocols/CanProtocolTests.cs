using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using FTD2XX_NET;
using welsaLix.Hardware.Global;
using welsaLix.Hardware.Legacy;
using welsaLix.Hardware.UCI.Communication;
using welsaLix.Protocols;
using Xunit;

namespace welsaLix.Tests.Protocols
{
    [Collection("UCI device")]
    public class CanProtocolTests : EcuSession
    {
        private static MessageTransmissionParameters Parameters(double timeout = 500)
        {
            return new MessageTransmissionParameters { ResponseTimeout = timeout };
        }

        [Fact]
        public void ObdReadsAPidAndTheVin()
        {
            ObdOverCan obd = new ObdOverCan(0x7DF, 0x7E0, 0x7E8);
            Assert.Equal(0u, obd.SetFilterAndBaudrate(500000));

            EcuIsoTp(0x41, 0x0C, 0x1A, 0xF8);
            Assert.True(obd.RequestCurrentPowertrainDiagnosticData(Parameters(), 0x0C, out byte[] rpm), obd.GetErrorDescription());
            Assert.Equal(new byte[] { 0x1A, 0xF8 }, rpm);

            const string vin = "WVWZZZ1JZXW000001";
            EcuIsoTp(new byte[] { 0x49, 0x02, 0x01 }.Concat(Encoding.ASCII.GetBytes(vin)).ToArray());
            Assert.True(obd.RequestVehicleInformation(Parameters(), 0x02, out byte[] record), obd.GetErrorDescription());
            Assert.Equal(vin, Encoding.ASCII.GetString(record, 1, record.Length - 1));

            // the negative response's text is the one of its code
            EcuIsoTp(0x7F, 0x09, 0x31);
            Assert.False(obd.RequestVehicleInformation(Parameters(), 0x0A, out _));
            Assert.Equal(0x31, obd.GetErrorCode());
            Assert.StartsWith("Request out of range", obd.GetErrorDescription());

            byte[][] requests = Sent(IsoTpTx);
            Assert.Equal(new byte[] { 0x00, 0x00, 0x07, 0xDF }, requests[0].Take(4).ToArray());
            Assert.Equal(new byte[] { 0x01, 0x0C }, requests[0].Skip(8).ToArray());
            Assert.Equal(new byte[] { 0x09, 0x02 }, requests[1].Skip(8).ToArray());
        }

        [Fact]
        public void KwpReadsTheEcuIdentificationAndReportsANegativeResponse()
        {
            KwpOverCAN kwp = new KwpOverCAN(0x7E0, 0x7E8);

            EcuIsoTp(0x5A, 0x9B, 0x30, 0x33, 0x47);
            Assert.True(kwp.ReadEcuIdentification(Parameters(), 0x9B, out byte[] identification), kwp.GetErrorDescription());
            Assert.Equal(new byte[] { 0x30, 0x33, 0x47 }, identification);

            EcuIsoTp(0x7F, 0x1A, 0x12);
            Assert.False(kwp.ReadEcuIdentification(Parameters(), 0x80, out _));
            Assert.Equal(0x12, kwp.GetErrorCode());
            Assert.StartsWith("Sub function", kwp.GetErrorDescription());

            // ClearDiagnosticInformation sends its request once
            UciDevice.ClearReceived();
            EcuIsoTp(0x54, 0xFF, 0x00);
            Assert.True(kwp.ClearDiagnosticInformation(Parameters(), 0xFF00), kwp.GetErrorDescription());
            Assert.Equal(new byte[] { 0x14, 0xFF, 0x00 }, Sent(IsoTpTx).Single().Skip(8).ToArray());

            // a custom service sent without expecting an answer succeeds when the ECU stays silent
            MessageTransmissionParameters quiet = Parameters(100);
            quiet.ExpectingNoResponse = true;
            Assert.True(kwp.CustomService(quiet, 0x3E, out _, new byte[] { 0x80 }), kwp.GetErrorDescription());
        }

        [Fact]
        public void CustomServiceAsWelsaLixMasterUsesIt()
        {
            CustomOverCAN custom = new CustomOverCAN(0x7E0, 0x7E0, 0x7E8);
            Assert.Equal(0u, custom.SetFilterAndBaudrate(500000));

            EcuIsoTp(0x62, 0xF1, 0x90, 0x57);
            Assert.True(custom.CustomService(Parameters(), 0x22, out byte[] response, new byte[] { 0xF1, 0x90 }), custom.GetErrorDescription());
            Assert.Equal(0, custom.GetErrorCode());
            Assert.Equal(new byte[] { 0xF1, 0x90, 0x57 }, response);
            Assert.Equal(new byte[] { 0x22, 0xF1, 0x90 }, Sent(IsoTpTx).Single().Skip(8).ToArray());

            // a request sent without expecting an answer (tester present): the quiet ECU is no crash, the master sees -1
            MessageTransmissionParameters quiet = Parameters(100);
            quiet.ExpectingNoResponse = true;
            Assert.True(custom.CustomService(quiet, 0x3E, out _, new byte[] { 0x80 }));
            Assert.Equal(-1, custom.GetErrorCode());
            Assert.Equal(new byte[] { 0x3E, 0x80 }, Sent(IsoTpTx).Last().Skip(8).ToArray());

            // the wrong service is reported with expected and received the right way round
            EcuIsoTp(0x50, 0x03);
            Assert.False(custom.CustomService(Parameters(), 0x3E, out _));
            Assert.Contains("Expected 3E, receive 10", custom.GetErrorDescription());
        }

        [Fact]
        public void SoftwareIsoTpSendsAndReceivesMultiFrameMessages()
        {
            Assert.Equal(0u, IsoTpSoftware.Init(0x7E8, 0xFFFFFFFF, 0x7E0, 500000, 0));
            byte[] request = Enumerable.Range(1, 10).Select(i => (byte)i).ToArray();

            // send: first frame, the ECU's flow control, consecutive frame
            Task<uint> send = Task.Run(() => IsoTpSoftware.SendMessage(new IsoTpMessage(0x7E0, request, false)));
            WaitFor(() => SentCanData(0x7E0).Length == 1);
            EcuCan(0x7E8, 0x30, 0x00, 0x00);
            Assert.Equal(0u, send.Result);
            byte[][] frames = SentCanData(0x7E0);
            Assert.Equal(new byte[] { 0x10, 10, 1, 2, 3, 4, 5, 6 }, frames[0]);
            Assert.Equal(new byte[] { 0x21, 7, 8, 9, 10 }, frames[1]);

            // receive: first frame, the tester's flow control, consecutive frames
            UciDevice.ClearReceived();
            Task<uint> read = Task.Run(() => IsoTpSoftware.ReadMessage(out IsoTpMessage m, 3000) == 0 ? (uint)m.Payload.Length : 0);
            EcuCan(0x7E8, 0x10, 0x0F, 0x62, 0xF1, 0x90, 0x57, 0x56, 0x57);
            WaitFor(() => SentCanData(0x7E0).Length == 1);
            Assert.Equal(new byte[] { 0x30, 0x00, 0x00 }, SentCanData(0x7E0)[0]);
            EcuCan(0x7E8, 0x21, 0x5A, 0x5A, 0x5A, 0x31, 0x4A, 0x5A, 0x58);
            EcuCan(0x7E8, 0x22, 0x57, 0x30);
            Assert.Equal(15u, read.Result);

            // the ECU refuses the first frame with an overflow flow control: the send is reported failed
            UciDevice.ClearReceived();
            send = Task.Run(() => IsoTpSoftware.SendMessage(new IsoTpMessage(0x7E0, request, false)));
            WaitFor(() => SentCanData(0x7E0).Length == 1);
            EcuCan(0x7E8, 0x32, 0x00, 0x00);
            Assert.NotEqual(0u, send.Result);
        }

        [Fact]
        public void CcpConnectsAndUploadsAMemoryRange()
        {
            const uint tester = 0x6A0, slave = 0x6A1;
            Assert.Equal(0u, CanCalibrationApi.SetFilter(tester, slave, 0xFFFFFFFF));
            CanCalibrationProtocol ccp = new CanCalibrationProtocol(0x0039, tester, slave);

            UciDevice.QueueReply(1, CanTx, new byte[0]);                          // Connect
            EcuCan(slave, 0xFF, 0x00, 0x00, 0, 0, 0, 0, 0);
            Assert.True(ccp.Connect(), ccp.GetErrorDescription());

            // read_range: SET_MTA, then both UPLOADs in one accelerated exchange
            UciDevice.QueueReply(1, CanTx, new byte[0]);
            EcuCan(slave, 0xFF, 0x00, 0x01, 0, 0, 0, 0, 0);
            UciDevice.QueueReply(1, CanTx, new byte[] { 0, 2, 0, 2, 0, 0, 0x06, 0xA1, 8,
                0xFF, 0x00, 0x02, 0x10, 0x11, 0x12, 0x13, 0x14, 0xFF, 0x00, 0x03, 0x15, 0x16, 0x17, 0x18, 0x19 });
            Assert.Equal(0u, CanCalibrationApi.read_range(0x00012340u, 10u, (byte)0, CanCalibrationApi.ReadRangeMethod.UPLOAD, 5, out byte[] data));
            Assert.Equal(Enumerable.Range(0x10, 10).Select(i => (byte)i).ToArray(), data);

            byte[][] commands = SentCanData(tester);
            Assert.Equal(new byte[] { 0x01, 0x00, 0x39, 0x00, 0, 0, 0, 0 }, commands[0]);
            Assert.Equal(new byte[] { 0x02, 0x01, 0x00, 0x00, 0x00, 0x01, 0x23, 0x40 }, commands[1]);
            Assert.Equal(new byte[] { 0x04, 0x02, 0x05 }, commands[2].Take(3).ToArray());

            // a protocol object for another ECU leaves this one's IDs; UNLOCK gives the privilege status
            new CanCalibrationProtocol(0x0040, 0x7A0, 0x7A1);
            UciDevice.QueueReply(1, CanTx, new byte[0]);
            EcuCan(slave, 0xFF, 0x00, 0x04, 0x03, 0, 0, 0, 0);
            Assert.True(ccp.Unlock(new byte[] { 0x12, 0x34 }, out byte privilege), ccp.GetErrorDescription());
            Assert.Equal(0x03, privilege);
            Assert.Equal(new byte[] { 0x13, 0x04, 0x12, 0x34 }, SentCanData(tester).Last().Take(4).ToArray());
        }
    }
}
