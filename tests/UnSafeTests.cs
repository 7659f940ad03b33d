/*
 * Checks the UnSafe image helpers on small hand-built arrays whose results can be worked out by
 * hand. The tests cover plane fitting, standard deviations, top-ignoring maxima, Kuwahara searches
 * and byte conversions. They also cover sums, averages, extremes and spreads over rectangular,
 * circular and elliptical regions. Ramp and Sparse are the shared fixtures, and every region bound
 * is inclusive, so a width of 1 covers two columns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ZalmeLix.Fourier;
using Xunit;

namespace ZalmeLix.Tests
{
    public class UnSafeTests
    {
        // [x, y] = 1 + x + 3y:  row 0 is 1 2 3, row 1 is 4 5 6, row 2 is 7 8 9
        private static readonly short[,] Ramp = { { 1, 4, 7 }, { 2, 5, 8 }, { 3, 6, 9 } };

        // 5x5, zero but for [1, 1] = 2, [2, 2] = 9 and [3, 3] = 4
        private static Single[,] Sparse()
        {
            Single[,] img = new Single[5, 5];
            img[1, 1] = 2; img[2, 2] = 9; img[3, 3] = 4;
            return img;
        }

        [Fact]
        public void CalcCoefficientsFitsAPlaneWithCrossTerm()
        {
            // 100 + 2x + 3y + 0.5xy on a 3x3 image
            float[,] img = new float[3, 3];
            for (int x = 0; x < 3; x++)
                for (int y = 0; y < 3; y++)
                    img[x, y] = 100 + 2 * x + 3 * y + 0.5f * x * y;

            double col = 0, row = 0;
            // The data are exactly bilinear, so the fit about the origin returns the generating
            // terms.
            double[] a = SVD.SVD.CalcCoefficients(img, 1, ref col, ref row, false, false);
            // order: constant, y, x, xy
            Assert.Equal(new[] { 100, 3, 2, 0.5 }, a.Select(v => Math.Round(v, 9)));

            // The centroid: sum of values 949.5, of x times value 964.5, of y times value 970.5
            a = SVD.SVD.CalcCoefficients(img, 1, ref col, ref row, false);
            // x and y each sum to 9 over the nine pixels, and so does xy, so the value sum is 900
            // + 18 + 27 + 4.5 = 949.5.
            double cx = 964.5 / 949.5, cy = 970.5 / 949.5;
            Assert.Equal(cx, col, 6);
            Assert.Equal(cy, row, 6);
            // Substituting x = cx + u and y = cy + v moves the constant and both linear terms but
            // keeps the cross term at 0.5.
            Assert.Equal(100 + 2 * cx + 3 * cy + 0.5 * cx * cy, a[0], 5);
            Assert.Equal(3 + 0.5 * cx, a[1], 5);
            Assert.Equal(2 + 0.5 * cy, a[2], 5);
            Assert.Equal(0.5, a[3], 9);
        }

        [Fact]
        public void CalcStdDevGivesPopulationDeviationAndMean()
        {
            double avg;
            // The squared deviations from 5 sum to 32, and over 8 values that is 4, a standard
            // deviation of 2.
            Assert.Equal(2, UnSafe.CalcStdDev(new double[] { 2, 4, 4, 4, 5, 5, 7, 9 }, out avg), 12);
            Assert.Equal(5, avg);
            Single avgF;
            Assert.Equal(2, UnSafe.CalcStdDev(new List<Single> { 2, 4, 4, 4, 5, 5, 7, 9 }, out avgF), 6);
            Assert.Equal(5, avgF);
            // An empty list gives 0.
            Assert.Equal(0, UnSafe.CalcStdDev(new List<Single>(), out avgF));
        }

        [Fact]
        public void GetMaxValueIgnoringTopPassesOverHotPixels()
        {
            // A single hot pixel of 1000 stands above a second value of 50, so the result shows
            // whether the top pixel was passed over.
            short[,] img = new short[10, 10];
            img[3, 4] = 1000;
            img[5, 5] = 50;
            // 2% of 100 pixels: the hot pixel is passed over
            Assert.Equal(50, UnSafe.GetMaxValueIgnoringTop(0.02f, false, img));
            // logarithmic scaling divides by ln(100)^1.5, leaving nothing to pass over
            Assert.Equal(1000, UnSafe.GetMaxValueIgnoringTop(0.02f, true, img));
            // each image passes over its own top pixel, and the largest remainder wins
            Assert.Equal(60, UnSafe.GetMaxValueIgnoringTop(0.02f, false, img, new short[,] { { 70, 60 } }));
        }

        [Fact]
        public void KuwaharaFilterAndSearches()
        {
            // each pixel takes the mean of the flatter of its two windows, so the step stays sharp
            Assert.Equal(new Single[] { 0, 1, 1, 11, 11, 10 }, UnSafe.KuwaharaFilterArray(new Single[] { 0, 2, 0, 10, 12, 10 }, 1));

            // sqrt(50) is the sample standard deviation of 0 and 10. The forward search reports
            // index 2, the last 0, and the backward search reports index 3, the first 10.
            float[] step = { 0, 0, 0, 10, 10, 10 };
            Assert.Equal(Tuple.Create(2, (float)Math.Sqrt(50)), UnSafe.KuwaharaFindMaxStDev(step, 2, 0, true));
            Assert.Equal(Tuple.Create(3, (float)Math.Sqrt(50)), UnSafe.KuwaharaFindMaxStDev(step, 2, 0, false));
            // windows starting below the threshold are passed over
            Assert.Equal(Tuple.Create(0, 0f), UnSafe.KuwaharaFindMaxStDev(step, 2, 5, true));

            // the plateau ends where the window beyond it is no longer flat
            Assert.Equal(Tuple.Create(5, 9f), UnSafe.KuwaharaFindplateauForward(new float[] { 11, 9, 9, 9, 9, 9, 9, 1, 1, 1, 1 }, 2, 1));
            // This array is the forward one reversed, and both searches report index 5 with
            // plateau value 9.
            Assert.Equal(Tuple.Create(5, 9f), UnSafe.KuwaharaFindplateauBackward(new float[] { 1, 1, 1, 1, 9, 9, 9, 9, 9, 9, 11 }, 2, 1));
        }

        [Fact]
        public void ByteConversionsRoundTrip()
        {
            Single[] floats = { 1.5f, -2f };
            byte[] fb = UnSafe.SingleToByte(floats);
            // The bytes match BitConverter's, value by value in array order.
            Assert.Equal(BitConverter.GetBytes(1.5f).Concat(BitConverter.GetBytes(-2f)), fb);
            Assert.Equal(floats, UnSafe.ByteToSingle(fb, 2));
            // Three floats need 12 bytes but there are only 8, so the result is null.
            Assert.Null(UnSafe.ByteToSingle(fb, 3));

            short[] shorts = { 300, -1 };
            byte[] sb = UnSafe.ShortToByte(shorts);
            // 300 is 0x012C, stored low byte first as 44, 1, and -1 is all ones.
            Assert.Equal(new byte[] { 44, 1, 255, 255 }, sb);
            Assert.Equal(shorts, UnSafe.ByteToShort(sb, 2));
            // A count of 1 on a 4-byte buffer also gives null.
            Assert.Null(UnSafe.ByteToShort(sb, 1));

            int[] ints = { 70000, -2 };
            byte[] ib = UnSafe.IntegerToByte(ints);
            // 70000 is 0x00011170, written low byte first, and -2 is 0xFFFFFFFE.
            Assert.Equal(new byte[] { 0x70, 0x11, 1, 0, 254, 255, 255, 255 }, ib);
            Assert.Equal(ints, UnSafe.ByteToInteger(ib));
        }

        [Fact]
        public void BlockSumsAndAveragesIncludeBothEndsAndClip()
        {
            Rectangle rect = new Rectangle(1, 1, 1, 1);
            // Width and height 1 cover x and y from 1 to 2, which hold 5, 6, 8 and 9.
            Assert.Equal(5 + 6 + 8 + 9, UnSafe.GetBlockSum(Ramp, ref rect));
            // clipped at the edge, and the rectangle comes back clipped
            rect = new Rectangle(1, 1, 5, 5);
            // A 5x5 rectangle from (1, 1) is clipped to the same 2x2 block, so the sum is again
            // 28.
            Assert.Equal(28, UnSafe.GetBlockSum(Ramp, ref rect, true));
            Assert.Equal(new Rectangle(1, 1, 1, 1), rect);
            // The average is 28 over the 4 pixels kept, which is 7.
            Assert.Equal(7, UnSafe.GetBlockAvg(Ramp, new Rectangle(1, 1, 5, 5)));
            // Rectangle(0, 0, 2, 2) covers all nine ramp values, which average 45 / 9 = 5.
            Assert.Equal(5, UnSafe.GetBlockAvg(Ramp, new Rectangle(0, 0, 2, 2), false));
            // A rectangle lying wholly outside the image averages to 0.
            Assert.Equal(0, UnSafe.GetBlockAvg(Ramp, new Rectangle(3, 0, 2, 2)));

            // signed holds [0, 0] = -2, [0, 1] = 1, [1, 0] = 3 and [1, 1] = -4, so the sum is -2,
            // the absolute sum is 10 and the average is -0.5.
            Single[,] signed = { { -2, 1 }, { 3, -4 } };
            rect = new Rectangle(0, 0, 1, 1);
            Assert.Equal(-2, UnSafe.GetBlockSum(signed, ref rect));
            Assert.Equal(10, UnSafe.GetABSBlockSum(signed, ref rect, true));
            Assert.Equal(-0.5f, UnSafe.GetBlockAvg(signed, new Rectangle(0, 0, 1, 1)));
            // Rectangle(0, 0, 1, 0) takes [0, 0] = -4 and [1, 0] = 2, whose absolute values 4 and
            // 2 average 3.
            Assert.Equal(3, UnSafe.GetABSBlockAvg(new short[,] { { -4 }, { 2 } }, new Rectangle(0, 0, 1, 0), true));
        }

        [Fact]
        public void CircleAndEllipseAveragesLeaveOutTheCorners()
        {
            // 5x5 of ones with 100 in the corners
            short[,] img = new short[5, 5];
            Single[,] imgF = new Single[5, 5];
            ComplexF[,] data = new ComplexF[5, 5];
            for (int x = 0; x < 5; x++)
                for (int y = 0; y < 5; y++)
                {
                    bool corner = (x == 0 || x == 4) && (y == 0 || y == 4);
                    img[x, y] = (short)(corner ? 100 : 1);
                    imgF[x, y] = corner ? 100 : 1;
                    data[x, y] = corner ? new ComplexF(100, 0) : new ComplexF(1, 2);
                }
            // With radius 2.5 about (2, 2), a corner lies at squared distance 8, beyond 6.25,
            // while (0, 1) at 5 stays in, so the 21 pixels left are all 1.
            Assert.Equal(1, UnSafe.GetBlockAvgCircle(img, new RectangleF(0, 0, 4, 4)));
            Assert.Equal(1, UnSafe.GetBlockAvgCircle(imgF, new RectangleF(0, 0, 4, 4)));
            Assert.Equal(new ComplexF(1, 2), UnSafe.GetBlockAvgCircle(data, new RectangleF(0, 0, 4, 4)));
            // a zero-size rectangle is its pixel alone
            Assert.Equal(100, UnSafe.GetBlockAvgCircle(img, new RectangleF(4, 4, 0, 0)));
            // clipped: the circle about (0, 0) keeps 8 pixels, the corner among them
            Assert.Equal(107 / 8f, UnSafe.GetBlockAvgCircle(imgF, new RectangleF(-2, -2, 4, 4)));

            // the 5x3 ellipse drops its corners; the 5x5 ellipse is the circle
            Assert.Equal(1, UnSafe.GetBlockAvgEllipse(img, new RectangleF(0, 0, 4, 2)));
            Assert.Equal(1, UnSafe.GetBlockAvgEllipse(imgF, new RectangleF(0, 0, 4, 4)));
            // on a 5x1 rectangle the circle is the centre pixel, the ellipse the whole row
            Assert.Equal(1, UnSafe.GetBlockAvgCircle(imgF, new RectangleF(0, 0, 4, 0)));
            // The whole row y = 0 is kept: 100 + 1 + 1 + 1 + 100 = 203.
            Assert.Equal(203 / 5f, UnSafe.GetBlockAvgEllipse(imgF, new RectangleF(0, 0, 4, 0)));
        }

        [Fact]
        public void MaxMinInRegionsWithAndWithoutThreshold()
        {
            Single[,] img = Sparse();
            short[,] imgS = new short[5, 5];
            imgS[1, 1] = 2; imgS[2, 2] = 9; imgS[3, 3] = 4;
            Single min;

            // Zeros inside the circle count, so the minimum is 0.
            Assert.Equal(9, UnSafe.GetMaxMinInCircle(imgS, new RectangleF(0, 0, 4, 4), 0, out min));
            Assert.Equal(0, min);
            // detectors with no pixel above the threshold are passed over
            Assert.Equal(9, UnSafe.GetMaxMinInCircle(imgS, new RectangleF(0, 0, 4, 4), 0, out min, true));
            Assert.Equal(2, min);

            Assert.Equal(9, UnSafe.GetMaxMinInRectangle(img, new Rectangle(0, 0, 4, 4), 0, out min));
            Assert.Equal(0, min);
            // With the flag set and 3 as the last argument, 2 drops out and the minimum is 4.
            Assert.Equal(9, UnSafe.GetMaxMinInRectangle(img, new Rectangle(0, 0, 4, 4), 0, out min, true, 3));
            Assert.Equal(4, min);

            Assert.Equal(9, UnSafe.GetMaxMinInEllipse(img, new RectangleF(0, 0, 4, 4), 0, out min));
            Assert.Equal(0, min);
            Assert.Equal(9, UnSafe.GetMaxMinInEllipse(img, new RectangleF(0, 0, 4, 4), 0, out min, true));
            Assert.Equal(2, min);

            // a detector of width 2 at (1, 1) covers [1..3, 1..3]: 2, 9 and 4 over 9 pixels, or over the 3 above 0
            Assert.Equal(15 / 9f, UnSafe.GetMaxMinInRectangle(img, new Rectangle(1, 1, 0, 0), 2, out min));
            // Averaged over the three non-zero pixels only, the result is 15 / 3 = 5.
            Assert.Equal(5, UnSafe.GetMaxMinInRectangle(img, new Rectangle(1, 1, 0, 0), 2, out min, true));
        }

        [Fact]
        public void StdDevInRegionsOverNonZeroDetectors()
        {
            Single[,] img = Sparse();
            List<Single> values;
            // 2, 9 and 4 have mean 5 and squared deviations 9, 16 and 1, so the population
            // variance is 26 / 3, and zeros are left out of values.
            Assert.Equal((Single)Math.Sqrt(26 / 3.0), UnSafe.GetStdDevInCircle(img, new RectangleF(0, 0, 4, 4), 0, out values), 5);
            Assert.Equal(new Single[] { 2, 9, 4 }, values);
            // The block 0..2 holds 2 and 9 but not the 4 at [3, 3], giving mean 5.5 and deviation
            // 3.5.
            Assert.Equal(3.5f, UnSafe.GetStdDevInRectangle(img, new Rectangle(0, 0, 2, 2), 0, out values));
            Assert.Equal(new Single[] { 2, 9 }, values);
            Assert.Equal((Single)Math.Sqrt(26 / 3.0), UnSafe.GetStdDevInEllipse(img, new RectangleF(0, 0, 4, 4), 0, out values), 5);
            Assert.Equal(new Single[] { 2, 9, 4 }, values);
            // a threshold of 3 leaves 9 and 4
            Assert.Equal(2.5f, UnSafe.GetStdDevInCircle(img, new RectangleF(0, 0, 4, 4), 0, out values, 3));
        }

        [Fact]
        public void AvgValueWithDetectorOverTheWholeImage()
        {
            Single[,] img = Sparse();
            Single min, max;
            // The average runs over the non-zero pixels, (2 + 9 + 4) / 3 = 5, and min and max come
            // from those pixels too.
            Assert.Equal(5, UnSafe.GetAvgValueWithDetector(img, 0, out min, out max));
            Assert.Equal(new Single[] { 2, 9 }, new[] { min, max });

            short[,] imgS = new short[5, 5];
            imgS[0, 0] = 3; imgS[4, 4] = 7;
            short minS, maxS;
            // The short overload gives (3 + 7) / 2 = 5.
            Assert.Equal(5, UnSafe.GetAvgValueWithDetector(imgS, 0, out minS, out maxS));
            Assert.Equal(new short[] { 3, 7 }, new[] { minS, maxS });
            // a 2x2 detector: [3, 3] sees 7/4, [4, 4] sees 7 alone, [0, 0] sees 3/4
            Assert.Equal((0.75f + 1.75f + 3.5f * 2 + 7) / 5, UnSafe.GetAvgValueWithDetector(imgS, 1, out minS, out maxS));

            // Ten values 0..9 in three parts give sizes 3, 3 and 4, with the last part taking the
            // remainder.
            Assert.Equal(new[] { new UnSafe.Range(0, 2), new UnSafe.Range(3, 5), new UnSafe.Range(6, 9) }, new UnSafe.Range(0, 9).CreateSubRanges(3));
            // A range of two values asked for four parts comes back whole.
            Assert.Equal(new[] { new UnSafe.Range(0, 1) }, new UnSafe.Range(0, 1).CreateSubRanges(4));
            // ToList enumerates the result, so the exception is caught whether the call raises it
            // or the enumeration does.
            Assert.Throws<ArgumentException>(() => new UnSafe.Range(0, 1).CreateSubRanges(0).ToList());
        }
    }
}
