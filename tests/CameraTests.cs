/*
 * Checks GSeriesImageGrabber's byte-to-image conversion through ICameraImageGrabber. The 3x3
 * buffer has its extra column and row filled with 0xEE, so any read from them would show in the
 * results.
 */
using ZalmeLix.Camera;
using Xunit;

namespace ZalmeLix.Tests
{
    public class CameraTests
    {
        // 2x2 image with one extra column and one extra row: 3 pixels a row, 3 rows, two bytes a pixel
        private static readonly byte[] Buffer =
        {
            0x01, 0x02,  0x03, 0x04,  0xEE, 0xEE,
            0x05, 0x06,  0x00, 0x01,  0xEE, 0xEE,
            0xEE, 0xEE,  0xEE, 0xEE,  0xEE, 0xEE,
        };

        [Fact]
        public void ByteToShortAndUShortReadTheImagePartOfTheBuffer()
        {
            ICameraImageGrabber grabber = new GSeriesImageGrabber();

            short[,] s = grabber.ByteToShort(Buffer, 2, 2, 1, 1);
            // The short form takes the first byte shifted left by 7 plus the second shifted right
            // by 1: 0x01, 0x02 gives 128 + 1 = 129, and 0x00, 0x01 gives 0.
            Assert.Equal(new short[,] { { (1 << 7) + 1, (5 << 7) + 3 }, { (3 << 7) + 2, 0 } }, s);
            short[,] sb = grabber.ByteToShort(Buffer, 2, 2, 1, 1, 10);
            // A bias of 10 is subtracted without a floor, so the zero pixel becomes -10.
            Assert.Equal(new short[,] { { 119, 633 }, { 376, -10 } }, sb);

            ushort[,] u = grabber.ByteToUShort(Buffer, 2, 2, 1, 1);
            Assert.Equal(new ushort[,] { { 0x0102, 0x0506 }, { 0x0304, 0x0001 } }, u);
            ushort[,] ub = grabber.ByteToUShort(Buffer, 2, 2, 1, 1, 2);
            // The unsigned form subtracts its bias but stops at 0, so 0x0001 - 2 becomes 0.
            Assert.Equal(new ushort[,] { { 0x0100, 0x0504 }, { 0x0302, 0 } }, ub);
        }

        [Fact]
        public void ShortBufferGivesNull()
        {
            ICameraImageGrabber grabber = new GSeriesImageGrabber();
            byte[] shortBuffer = new byte[Buffer.Length - 1];
            // 17 bytes fall short of the 18 the layout needs, so both forms give null.
            Assert.Null(grabber.ByteToShort(shortBuffer, 2, 2, 1, 1));
            Assert.Null(grabber.ByteToUShort(shortBuffer, 2, 2, 1, 1, 5));
        }
    }
}
