using Xunit;

namespace welsaLix.Tests.Protocols
{
    // How every KWP/UDS/OBD stack of 008 classes an answer (ServiceResponse).
    public class ServiceResponseTests
    {
        [Theory]
        [InlineData(new byte[] { 0x5A, 0x9B }, true, false, 0x1A, 0xFF)]        // positive: service + 0x40
        [InlineData(new byte[] { 0x7F, 0x1A, 0x31 }, true, true, 0x1A, 0x31)]   // negative response, 3 bytes
        [InlineData(new byte[] { 0x7F, 0x22, 0x78 }, true, true, 0x22, 0x78)]   // response pending
        [InlineData(new byte[] { 0x7F, 0x22 }, false, false, 0xFF, 0xFF)]       // negative response without code
        [InlineData(new byte[] { 0x22, 0xF1 }, false, false, 0xFF, 0xFF)]       // a request, not an answer
        [InlineData(new byte[0], false, false, 0xFF, 0xFF)]
        public void ClassesTheAnswer(byte[] message, bool valid, bool negative, byte service, byte code)
        {
            ServiceResponse response = new ServiceResponse(message);

            Assert.Equal(valid, response.IsValidFormat);
            Assert.Equal(negative, response.IsNegativeResponse);
            Assert.Equal(service, response.Service);
            Assert.Equal(code, response.ErrorCode);
        }
    }
}
