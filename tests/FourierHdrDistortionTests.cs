/*
 * Checks three unrelated pieces. FrequencyFilters.Convolve is run on 2-D and on linear complex
 * data, and RadianceRGBE.Write is checked for the header and pixel bytes it puts in a file.
 * FastTrackQueueItem is checked for the indices and weights it computes from a shift map and flat
 * fields.
 */
using System.Drawing;
using System.Linq;
using System.IO;
using System.Text;
using ZalmeLix.Fourier;
using ZalmeLix.HDR;
using ZalmeLix.Utility;
using Xunit;

namespace ZalmeLix.Tests
{
    public class FourierHdrDistortionTests
    {
        [Fact]
        public void ConvolveMultipliesEachSampleByTheFilter()
        {
            float[,] h = { { 1, 2 }, { 3, 4 } };
            ComplexF[,] f = { { new ComplexF(1, 1), new ComplexF(2, -1) }, { new ComplexF(0, 3), new ComplexF(-1, 0) } };
            ComplexF[,] g = FrequencyFilters.Convolve(h, f);
            // Each output is the filter value times the sample at the same index: 2 * (2, -1) =
            // (4, -2) and 3 * (0, 3) = (0, 9).
            Assert.Equal(new ComplexF(4, -2), g[0, 1]);
            Assert.Equal(new ComplexF(0, 9), g[1, 0]);

            // The linear array runs along x first: k = 1 is [1, 0], k = 2 is [0, 1]
            ComplexF[] linear = { new ComplexF(1, 0), new ComplexF(0, 1), new ComplexF(1, 1), new ComplexF(2, 0) };
            ComplexF[] gl = FrequencyFilters.Convolve(h, linear);
            // With k = x + 2y, k = 1 takes h[1, 0] = 3, k = 2 takes h[0, 1] = 2 and k = 3 takes
            // h[1, 1] = 4.
            Assert.Equal(new[] { new ComplexF(1, 0), new ComplexF(0, 3), new ComplexF(2, 2), new ComplexF(8, 0) }, gl);
            ComplexF[] gs = FrequencyFilters.Convolve(new short[,] { { 1, 2 }, { 3, 4 } }, linear);
            Assert.Equal(gl, gs);

            // A null input gives null rather than an exception.
            Assert.Null(FrequencyFilters.Convolve(h, (ComplexF[,])null));
            Assert.Null(FrequencyFilters.Convolve((short[,])null, linear));
        }

        [Fact]
        public void WriteStoresHeaderResolutionAndSharedExponentPixels()
        {
            string file = Path.GetTempFileName();
            // pixel 0 is (4, 4, 4), a power of two; pixel 1 is (5, 0, 1)
            new RadianceRGBE().Write(file, new short[,] { { 4 }, { 5 } }, new short[,] { { 4 }, { 0 } }, new short[,] { { 4 }, { 1 } }, 1, 2, 1);
            byte[] bytes = File.ReadAllBytes(file);
            File.Delete(file);

            // The last 8 bytes are the two pixels, and everything before them is header text.
            string[] lines = Encoding.ASCII.GetString(bytes, 0, bytes.Length - 8).Split('\n');
            Assert.Equal("#?RADIANCE", lines[0]);
            Assert.Equal("FORMAT=32-bit_rle_xyze", lines[2]);
            // The empty line closes the header before the resolution line.
            Assert.Equal("", lines[3]);
            Assert.Equal("-Y 1 +X 2", lines[4]);
            // Each pixel shares one exponent, set by its largest component. 4 = 0.5 * 2^3 gives
            // mantissas of 128 and exponent 3 + 128 = 131. For (5, 0, 1) the exponent is again
            // 131, so the mantissas are 5 * 256 / 8 = 160, 0 and 32.
            Assert.Equal(new byte[] { 128, 128, 128, 131, 160, 0, 32, 131 }, bytes.Skip(bytes.Length - 8));
        }

        [Fact]
        public void FastTrackQueueItemHoldsIndicesAndFlatFieldWeights()
        {
            PointF[,] map = new PointF[3, 3];
            map[1, 1] = new PointF(0.25f, 0.5f);
            float[,] ffX = new float[3, 3], ffY = new float[3, 3], ffZ = new float[3, 3];
            ffX[1, 1] = 2; ffY[1, 1] = 1; ffZ[1, 1] = 1;
            PointF[] shift = { new PointF(0, 0), new PointF(0.5f, 0), new PointF(-2, 0) };

            // mirrored: x becomes 2 - 0.25 = 1.75, so X reads (1.75, 0.5), Y (2.25, 0.5), Z (-0.25, 0.5)
            var item = new FastTrackQueueItem(new Point(1, 1), map, ffX, ffY, ffZ, shift, true, false, false);
            Assert.Equal(1, item.point.X);
            Assert.Equal(new[] { 1, 2, 0, 1 }, new int[] { item.fx_x, item.cx_x, item.fy_x, item.cy_x });
            // Each weight is a bilinear factor times ffX[1, 1] = 2. An x fraction of 0.75 and a y
            // fraction of 0.5 give 0.25 * 0.5 * 2 = 0.25 on the floor column and 0.75 * 0.5 * 2 =
            // 0.75 on the ceiling column.
            Assert.Equal(new[] { 0.25f, 0.75f, 0.25f, 0.75f }, new[] { item.C1x, item.C2x, item.C3x, item.C4x });
            // Y's ceiling column 3 lies outside the map: its index is 0 and its weights are dropped
            Assert.Equal(new[] { 2, 0 }, new int[] { item.fx_y, item.cx_y });
            Assert.Equal(new[] { 0.375f, 0f, 0.375f, 0f }, new[] { item.C1y, item.C2y, item.C3y, item.C4y });
            // Z's floor column -1 lies outside the map
            Assert.Equal(new[] { 0, 0 }, new int[] { item.fx_z, item.cx_z });
            Assert.Equal(new[] { 0f, 0.375f, 0f, 0.375f }, new[] { item.C1z, item.C2z, item.C3z, item.C4z });

            var outside = new FastTrackQueueItem(new Point(3, 0), map, ffX, ffY, ffZ, shift, false, false, false);
            // A point outside the 3x3 map has its column reset to 0 and every weight set to zero.
            Assert.Equal(0, outside.point.X);
            Assert.Equal(0, outside.fy_z);
            Assert.Equal(new[] { 0f, 0f, 0f, 0f }, new[] { outside.C1x, outside.C2y, outside.C3z, outside.C4x });
        }
    }
}
