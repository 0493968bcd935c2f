using bravelia.Helpers;
using Xunit;

namespace welsaLix.Tests.Asap2If
{
    public class RawValueTests
    {
        [Theory]
        [InlineData(DATA_TYPE.UBYTE, BYTEORDER_TYPE.MSB_FIRST, 0xF0UL, 3.0, new byte[] { 0x30 })]
        [InlineData(DATA_TYPE.UWORD, BYTEORDER_TYPE.MSB_FIRST, 0x0FF0UL, 0xAB, new byte[] { 0x0A, 0xB0 })]
        [InlineData(DATA_TYPE.UWORD, BYTEORDER_TYPE.MSB_LAST, 0x0FF0UL, 0xAB, new byte[] { 0xB0, 0x0A })]
        [InlineData(DATA_TYPE.ULONG, BYTEORDER_TYPE.MSB_FIRST, 0x00FF0000UL, 0x5A, new byte[] { 0x00, 0x5A, 0x00, 0x00 })]
        [InlineData(DATA_TYPE.ULONG, BYTEORDER_TYPE.MSB_LAST, 0x00FF0000UL, 0x5A, new byte[] { 0x00, 0x00, 0x5A, 0x00 })]
        [InlineData(DATA_TYPE.SLONG, BYTEORDER_TYPE.MSB_LAST, ulong.MaxValue, -2.0, new byte[] { 0xFE, 0xFF, 0xFF, 0xFF })]
        [InlineData(DATA_TYPE.SWORD, BYTEORDER_TYPE.MSB_FIRST, ulong.MaxValue, -300.0, new byte[] { 0xFE, 0xD4 })]
        [InlineData(DATA_TYPE.FLOAT32_IEEE, BYTEORDER_TYPE.MSB_FIRST, ulong.MaxValue, 1.5, new byte[] { 0x3F, 0xC0, 0x00, 0x00 })]
        public void RawValueIsEncodedAndDecodedInItsByteOrderAndBitmask(DATA_TYPE dt, BYTEORDER_TYPE bo, ulong bm, double value, byte[] raw)
        {
            Assert.Equal(raw, Extensions.getSingleRawValueBuffer(value, dt, bo, bm));

            byte[] memory = new byte[raw.Length + 1];
            raw.CopyTo(memory, 1);
            Assert.Equal(value, memory.getSingleRawValue(1, dt, bo, bm));
        }

        [Fact]
        public void BitfieldValueOutsideItsMaskIsCutOff()
        {
            byte[] raw = Extensions.getSingleRawValueBuffer(0x1F, DATA_TYPE.BITFIELD, BYTEORDER_TYPE.MSB_FIRST, 0x0F00, 12);
            Assert.Equal(new byte[] { 0x0F, 0x00 }, raw);
            Assert.Equal(0xF, raw.getSingleRawValue(0, DATA_TYPE.BITFIELD, BYTEORDER_TYPE.MSB_FIRST, 0x0F00, 12));
        }

        [Fact]
        public void SignedRawValueIsShownAsANegativeDecimal()
        {
            Assert.Equal("-5", Extensions.toDecimalString(-5.0, DATA_TYPE.SBYTE));
        }
    }
}
