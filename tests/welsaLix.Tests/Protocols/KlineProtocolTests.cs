using System.Linq;
using welsaLix.Hardware.UCI.Communication;
using welsaLix.Protocols;
using Xunit;

namespace welsaLix.Tests.Protocols
{
    [Collection("UCI device")]
    public class KlineProtocolTests : EcuSession
    {
        [Fact]
        public void KwpFastInitThenReadsTheEcuIdentification()
        {
            KwpOverKline kwp = new KwpOverKline(0xF1, 0x10);
            MessageTransmissionParameters parameters = new MessageTransmissionParameters { ResponseTimeout = 500 };

            // StartCommunication answer: format 0x83, target, source, C1, key bytes EF 8F, checksum
            EcuKline(0x83, 0xF1, 0x10, 0xC1, 0xEF, 0x8F, 0xC3);
            Assert.True(kwp.FastInit(parameters, 10400, 0, out ushort keyWord), kwp.GetErrorDescription());
            Assert.Equal(0x8FEF, keyWord);
            Assert.Equal(new byte[] { 0x81, 0x10, 0xF1, 0x81, 0x03 }, Sent(KlineTx)[0]);
            Assert.Equal(UART_KLINE.PatternFastInit.Length, Sent(0x2000)[0][11]);

            // key bytes EF 8F: header with addresses and length byte
            Assert.True(kwp.SetSpecificationFromKeyBytes(keyWord));
            Assert.False(kwp.SetSpecificationFromKeyBytes(0x1234));
            EcuKline(0x80, 0xF1, 0x10, 0x04, 0x5A, 0x9B, 0x41, 0x42, 0xFD);
            Assert.True(kwp.ReadEcuIdentification(parameters, 0x9B, out byte[] identification), kwp.GetErrorDescription());
            Assert.Equal(new byte[] { 0x41, 0x42 }, identification);
            Assert.Equal(new byte[] { 0x80, 0x10, 0xF1, 0x02, 0x1A, 0x9B, 0x38 }, Sent(KlineTx)[1]);
        }

        [Fact]
        public void KwpRequestExpectingNoResponse_SucceedsWhenTheEcuIsSilent()
        {
            KwpOverKline kwp = new KwpOverKline(0xF1, 0x10);
            EcuKline(0x83, 0xF1, 0x10, 0xC1, 0xEF, 0x8F, 0xC3);
            Assert.True(kwp.FastInit(new MessageTransmissionParameters { ResponseTimeout = 500 }, 10400, 0, out ushort keyWord), kwp.GetErrorDescription());
            Assert.True(kwp.SetSpecificationFromKeyBytes(keyWord));

            // nothing queued: the UART read times out, which is the answer a reset without response expects
            Assert.True(kwp.ECUReset(new MessageTransmissionParameters { ExpectingNoResponse = true, ResponseTimeout = 50 }, 0x01), kwp.GetErrorDescription());
            Assert.Equal(new byte[] { 0x80, 0x10, 0xF1, 0x02, 0x11, 0x01, 0x95 }, Sent(KlineTx)[1]);

            // so does a custom service (tester present)
            Assert.True(kwp.CustomService(new MessageTransmissionParameters { ExpectingNoResponse = true, ResponseTimeout = 50 }, 0x3E, out _), kwp.GetErrorDescription());
        }

        [Fact]
        public void Kw1281FiveBaudInitThenOneBlockEachWay()
        {
            Kw1281OverKline kw1281 = new Kw1281OverKline(0x01);

            EcuKline(0x55, 0x01, 0x8A);
            Assert.True(kw1281.FiveBaudInit(out ushort keyWord), kw1281.GetErrorDescription());
            Assert.Equal(0x8A01, keyWord);

            // the ECU's first block (counter 1): length, counter, title F6, "AB", end 03; each byte but the end is complemented
            foreach (byte b in new byte[] { 0x05, 0x01, 0xF6, 0x41, 0x42, 0x03 })
            {
                EcuKline(b);
            }
            Assert.True(kw1281.ReceivePayload(out byte[] payload), kw1281.GetErrorDescription());
            Assert.Equal(new byte[] { 0xF6, 0x41, 0x42 }, payload);

            // the tester's acknowledge block (counter 2), the ECU complements each byte
            foreach (byte b in new byte[] { 0x03, 0x02, 0x09 })
            {
                EcuKline((byte)~b);
            }
            Assert.True(kw1281.Acknowledge(), kw1281.GetErrorDescription());

            byte[] sent = Sent(KlineTx).Select(p => p.Single()).ToArray();
            Assert.Equal(new byte[] { 0x01, 0x75, 0xFA, 0xFE, 0x09, 0xBE, 0xBD, 0x03, 0x02, 0x09, 0x03 }, sent);
        }
    }
}
