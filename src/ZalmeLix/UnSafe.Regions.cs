/*
 * Computes sums, averages, extremes, a standard deviation and a centroid over rectangular,
 * circular and elliptical pixel regions of arrays indexed [x, y]. Each region is a walk of points.
 * BlockPels covers an inclusive rectangle without clipping. EllipsePels clips to the array and
 * keeps the points inside an ellipse, and CirclePels and the two-argument EllipsePels derive its
 * semi-axes from the rectangle. The short, Single and ComplexF overloads differ only in how a
 * point is read, and they hand their walks to SumPels, AvgAboveThreshold or a direct loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ZalmeLix.Fourier;

namespace ZalmeLix
{
    public partial class UnSafe
    {
        #region "Pixel walks"

        // Pixels from Rect.Left to Rect.Right and from Rect.Top to Rect.Bottom, both ends included
        private static IEnumerable<Point> BlockPels(Rectangle Rect)
        {
            // Both bounds are inclusive, so a width or height of 0 still yields one column or row,
            // and a negative one yields none.
            for (Int32 x = Rect.Left; x <= Rect.Right; x++)
                for (Int32 y = Rect.Top; y <= Rect.Bottom; y++)
                    yield return new Point(x, y);
        }

        // Pixels of Rect, clipped to ImgArr, inside the ellipse centred in Rect with the semi-axes SemiX and SemiY
        private static List<Point> EllipsePels(Array ImgArr, RectangleF Rect, Double SemiX, Double SemiY)
        {
            Single CenterX = (Rect.Left + Rect.Right) / 2;
            Single CenterY = (Rect.Top + Rect.Bottom) / 2;
            // Bounds are rounded inward and clipped to the array, so a rectangle reaching past an
            // edge loses only its outside pixels.
            Int32 XLeft = Math.Max(0, (Int32)Math.Ceiling(Rect.Left));
            Int32 XRight = Math.Min(ImgArr.GetUpperBound(0), (Int32)Math.Floor(Rect.Right));
            Int32 YTop = Math.Max(0, (Int32)Math.Ceiling(Rect.Top));
            Int32 YBottom = Math.Min(ImgArr.GetUpperBound(1), (Int32)Math.Floor(Rect.Bottom));
            // For RectangleF(-2, -2, 4, 4) as a circle, the centre is (0, 0), the radius is 2.5
            // and the clipped block is 0..2 on both axes. (2, 2) lies at squared distance 8 >
            // 6.25, which leaves 8 pixels.
            return BlockPels(new Rectangle(XLeft, YTop, XRight - XLeft, YBottom - YTop))
                .Where(p => Math.Pow((p.X - CenterX) / SemiX, 2) + Math.Pow((p.Y - CenterY) / SemiY, 2) <= 1).ToList();
        }

        // The circle has the radius (Bottom - Top + 1) / 2
        private static List<Point> CirclePels(Array ImgArr, RectangleF Rect)
        {
            // Only the height sets the radius, so a 5x1 rectangle gives radius 0.5 and keeps just
            // its centre pixel.
            Double Radius = (Rect.Bottom - Rect.Top + 1) / 2.0;
            return EllipsePels(ImgArr, Rect, Radius, Radius);
        }

        // The ellipse has the semi-axes (Right - Left + 1) / 2 and (Bottom - Top + 1) / 2
        private static List<Point> EllipsePels(Array ImgArr, RectangleF Rect)
        {
            // The +1 counts both end pixels. A span of 0..4 gives semi-axis 2.5 about centre 2, so
            // the end pixels at distance 2 fall inside, while the corners of a 5x5 square, at 0.8²
            // + 0.8² = 1.28, fall outside.
            return EllipsePels(ImgArr, Rect, (Rect.Right - Rect.Left + 1) / 2.0, (Rect.Bottom - Rect.Top + 1) / 2.0);
        }

        private static Single SumPels(List<Point> Pels, Func<Point, Single> Pel, out Int32 NbrPixels)
        {
            NbrPixels = Pels.Count;
            return Pels.Sum(Pel);
        }

        #endregion

        #region "PelBlockSum"

        public static Single GetPelBlockSum(short[,] ImgArr, Rectangle Rect)
        {
            // Rect is not clipped here, so any of its pixels outside ImgArr throws
            // IndexOutOfRangeException.
            return BlockPels(Rect).Sum(p => (Single)ImgArr[p.X, p.Y]);
        }

        public static Single GetPelBlockSum(Single[,] ImgArr, Rectangle Rect)
        {
            return BlockPels(Rect).Sum(p => ImgArr[p.X, p.Y]);
        }

        public static Single GetABSPelBlockSum(short[,] ImgArr, Rectangle Rect)
        {
            return BlockPels(Rect).Sum(p => Math.Abs((Single)ImgArr[p.X, p.Y]));
        }

        public static Single GetABSPelBlockSum(Single[,] ImgArr, Rectangle Rect)
        {
            return BlockPels(Rect).Sum(p => Math.Abs(ImgArr[p.X, p.Y]));
        }

        #endregion

        #region "BlockSumCircle"

        public static Single GetBlockSumCircle(short[,] ImgArr, RectangleF Rect, out Int32 NbrPixels)
        {
            return SumPels(CirclePels(ImgArr, Rect), p => ImgArr[p.X, p.Y], out NbrPixels);
        }

        public static Single GetBlockSumCircle(Single[,] ImgArr, RectangleF Rect, out Int32 NbrPixels)
        {
            return SumPels(CirclePels(ImgArr, Rect), p => ImgArr[p.X, p.Y], out NbrPixels);
        }

        public static ComplexF GetBlockSumCircle(ComplexF[,] DataArr, RectangleF Rect, out Int32 NbrPixels)
        {
            // LINQ's Sum has no ComplexF overload, so the sum is folded with the struct's + from a
            // (0, 0) seed.
            List<Point> Pels = CirclePels(DataArr, Rect);
            NbrPixels = Pels.Count;
            return Pels.Aggregate(new ComplexF(0, 0), (Sum, p) => Sum + DataArr[p.X, p.Y]);
        }

        /// <summary>
        /// Average over the circle of the pixels above threshold; NbrPixels counts them, and the average is 0 when there are none
        /// </summary>
        public static Single GetBlockAvgCircle(short[,] ImgArr, RectangleF Rect, Int16 threshold, out Int32 NbrPixels)
        {
            return AvgAboveThreshold(CirclePels(ImgArr, Rect).Select(p => (Single)ImgArr[p.X, p.Y]), threshold, out NbrPixels);
        }

        public static Single GetBlockAvgCircle(Single[,] ImgArr, RectangleF Rect, Single threshold, out Int32 NbrPixels)
        {
            return AvgAboveThreshold(CirclePels(ImgArr, Rect).Select(p => ImgArr[p.X, p.Y]), threshold, out NbrPixels);
        }

        private static Single AvgAboveThreshold(IEnumerable<Single> Values, Single threshold, out Int32 NbrPixels)
        {
            // The comparison is strict, so a pixel equal to the threshold is neither counted nor
            // averaged.
            List<Single> Above = Values.Where(Value => Value > threshold).ToList();
            NbrPixels = Above.Count;
            return Average(Above);
        }

        #endregion

        #region "BlockSumEllipse"

        public static Single GetBlockSumEllipse(short[,] ImgArr, RectangleF Rect, out Int32 NbrPixels)
        {
            return SumPels(EllipsePels(ImgArr, Rect), p => ImgArr[p.X, p.Y], out NbrPixels);
        }

        public static Single GetBlockSumEllipse(Single[,] ImgArr, RectangleF Rect, out Int32 NbrPixels)
        {
            return SumPels(EllipsePels(ImgArr, Rect), p => ImgArr[p.X, p.Y], out NbrPixels);
        }

        #endregion

        #region "StdDev of image"

        /// <summary>
        /// Population standard deviation of all pixels, with their mean
        /// </summary>
        public static Single CalcStdDev(short[,] data, out Single average)
        {
            stdDevData Sums = new stdDevData();
            foreach (short Value in data)
            {
                Sums.SumX += Value;
                Sums.SumX2 += (Double)Value * Value;
                Sums.n++;
            }
            Double Mean = SafeDivide(Sums.SumX, Sums.n);
            average = (Single)Mean;
            // Variance is the mean of the squares minus the square of the mean: for 2, 4, 4, 4, 5,
            // 5, 7, 9 that is 29 - 25 = 4, which gives 2.
            return (Single)Math.Sqrt(SafeDivide(Sums.SumX2, Sums.n) - Mean * Mean);
        }

        #endregion

        #region "Max and Min Value"

        /// <summary>
        /// For each image, the largest value left once its NbrIgnore highest pixels are set aside; the largest of those over the images
        /// </summary>
        public static Single GetMaxValueIgnoringTop(Int32 NbrIgnore, params short[][,] ImgArr)
        {
            // Cast flattens each 2-D array into one sequence, so every pixel of every image takes
            // part.
            return MaxValueIgnoringTop(NbrIgnore, ImgArr.Select(ImgIn => ImgIn.Cast<short>().Select(Value => (Single)Value)));
        }

        public static Single GetMaxValueIgnoringTop(Int32 NbrIgnore, params Single[][,] ImgArr)
        {
            return MaxValueIgnoringTop(NbrIgnore, ImgArr.Select(ImgIn => ImgIn.Cast<Single>()));
        }

        private static Single MaxValueIgnoringTop(Int32 NbrIgnore, IEnumerable<IEnumerable<Single>> Images)
        {
            // If every image is empty, or none is given, Single.MinValue comes back.
            Single MaxValue = Single.MinValue;
            foreach (IEnumerable<Single> Image in Images)
            {
                Single[] Sorted = Image.ToArray();
                if (Sorted.Length == 0)
                    continue;
                Array.Sort(Sorted);
                // The copy is sorted ascending, so index Length - 1 - NbrIgnore skips the
                // NbrIgnore largest values. With 4 pixels and NbrIgnore 1 it picks the second
                // largest, and an NbrIgnore of 4 or more clamps to index 0, the smallest value.
                MaxValue = Math.Max(MaxValue, Sorted[Math.Max(Sorted.Length - 1 - NbrIgnore, 0)]);
            }
            return MaxValue;
        }

        public static Single GetMinValue(Single[,] ImgArr)
        {
            // Enumerable.Min throws InvalidOperationException on an empty array.
            return ImgArr.Cast<Single>().Min();
        }

        #endregion

        #region "Centroid"

        /// <summary>
        /// Value-weighted centre of the pixels of Rect whose value is above Threshold
        /// </summary>
        public static PointF FindCentroid(Single[,] ImgArr, Single Threshold, Rectangle Rect)
        {
            Double SumV = 0, SumXV = 0, SumYV = 0;
            foreach (Point p in BlockPels(Rect))
            {
                Single Value = ImgArr[p.X, p.Y];
                // Only pixels strictly above Threshold weigh in, and both coordinates are array
                // indices weighted by value.
                if (Value > Threshold)
                {
                    SumV += Value;
                    SumXV += p.X * Value;
                    SumYV += p.Y * Value;
                }
            }
            return new PointF((Single)SafeDivide(SumXV, SumV), (Single)SafeDivide(SumYV, SumV));
        }

        #endregion

        #region "InitializeImage"

        public static void InitializeImage(Int32[,] ImgArr, Int32 Value)
        {
            // GetUpperBound is the last valid index, hence the <=.
            for (Int32 i = 0; i <= ImgArr.GetUpperBound(0); i++)
                for (Int32 j = 0; j <= ImgArr.GetUpperBound(1); j++)
                    ImgArr[i, j] = Value;
        }

        #endregion
    }
}
