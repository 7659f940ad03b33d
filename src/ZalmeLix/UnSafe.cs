/*
 * Static helpers for images held as 2-D short or float arrays indexed [column, row]: statistics,
 * 1-D edge-preserving smoothing and step searches, raw byte copies of numeric arrays, bilinear
 * sampling, and region scans. The circle, ellipse and rectangle scans walk the columns of a
 * clipped bounding box and work out a row span for each column. At each pixel they anchor a
 * DetWidth detector and feed its average into a running max and min, or into a list passed to
 * CalcStdDev. Bitmap builders lock a 24bpp bitmap, fill a managed buffer row by row including
 * stride padding, and copy it back in one call. The other bitmap helpers edit locked pixels in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ZalmeLix.Fourier;
using System.Windows.Forms;

namespace ZalmeLix
{
    public partial class UnSafe
    {
        /// <summary>
        /// Pairs an unsigned pixel sum with a signed pixel count. PixelSum is a uint, so in the
        /// default unchecked context it wraps past 4,294,967,295 instead of throwing.
        /// </summary>
        public struct PixelSumStructure
        {
            public uint PixelSum;
            public Int32 PixelNbr;
        }

        /// <summary>
        /// Inclusive integer interval: Start and End both belong to it, so its length is End -
        /// Start + 1, and an empty interval has End &lt; Start.
        /// </summary>
        public struct Range
        {
            public Int32 Start;
            public Int32 End;

            public Range(Int32 start, Int32 end)
            {
                this.Start = start;
                this.End = end;
            }
            /// <summary>
            /// Splits the interval into consecutive, non-overlapping pieces that together cover it.
            /// The first nRanges-1 pieces each get floor(length / nRanges) elements, and the last
            /// piece takes the remainder. Example: Start 0, End 9, nRanges 3 gives length 10 and
            /// rangeSize 3, so the pieces are [0,2], [3,5] and [6,9].
            /// </summary>
            public IEnumerable<Range> CreateSubRanges(Int32 nRanges)
            {
            // This is an iterator method, so the check and its exception run only when enumeration
            // starts, not when CreateSubRanges is called.
            if (nRanges < 1)
            {
                throw new ArgumentException("Number of Ranges must be greater than zero"); 
            }
                // With fewer elements than requested pieces, the whole interval comes back as one
                // piece instead of zero-length ranges. Example: [0,2] with 8 pieces yields only
                // [0,2]. An empty interval (End < Start) also lands here and is yielded unchanged,
                // so loops running j from Start to End do nothing.
                if (End - Start + 1 < nRanges)
                {
                    yield return new Range(Start, End);
                    yield break;
                }

                var start = Start;
                // Integer division drops the remainder here; it is added back by letting the final
                // piece run to End.
                var rangeSize = (End - Start + 1) / nRanges;

                // Emits all pieces but the last at the fixed size, advancing start past each one.
                while (nRanges > 1)
                {
                    yield return new Range(start, start + rangeSize - 1);
                    start += rangeSize;
                    nRanges--;
                }

                // The last piece runs to End, so it holds rangeSize plus length mod nRanges
                // elements. With [0,9] and 3 pieces it is [6,9], four elements.
                yield return new Range(start, End);
            }
        }

        #region "StdDev"
        /// <summary>
        /// Three running totals, all starting at zero: SumX, SumX2 and a count n.
        /// </summary>
        private class stdDevData { public Double SumX = 0; public Double SumX2 = 0; public int n = 0; }

        /// <summary>
        /// Population standard deviation, sqrt(sum((x - mean)^2) / N), dividing by N rather than
        /// N-1; the mean is returned through average. Example: {2,4,4,4,5,5,7,9} has mean 5 and
        /// squared deviations summing to 32; 32 / 8 = 4, so the result is 2. An empty array returns
        /// 0 with average 0, and a null array throws from data.Length.
        /// </summary>
        public static Double CalcStdDev(System.Double[] data, out Double average)
        {
            Double bResult = 0, Mean = 0, AvgSum = 0;
            Int32 UpperBound = 0;
            // average is assigned before anything else so that the out parameter is set on the
            // early empty-array return too.
            average = 0;
            try
            {
                UpperBound = data.Length;
                if (UpperBound == 0)
                    return bResult;
                // The mean is computed in a separate pass before the deviations, so the array is
                // read twice.
                Mean = Average(data);
                for (Int32 i = 0; i < UpperBound; i++)
                    AvgSum += Math.Pow(data[i] - Mean, 2);
                // SafeDivide gives 0 when AvgSum is 0, which happens when every value equals the
                // mean; 0 is also the true deviation in that case.
                bResult = Math.Sqrt(SafeDivide(AvgSum, UpperBound));
                average = Mean;
            }
            catch (Exception)
            {
                throw;
            }
            return bResult;
        }

        /// <summary>
        /// Single-precision counterpart for a List, using the same population formula and the same
        /// empty-list result of 0. Each squared term is computed in double by Math.Pow and narrowed
        /// to float before it is added.
        /// </summary>
        public static Single CalcStdDev(List<Single> data,out Single average)
        {
            Single bResult = 0, Mean = 0, AvgSum = 0;
            Int32 UpperBound = 0;
            average = 0;
            try
            {
                UpperBound = data.Count;
                if (UpperBound == 0)
                    return bResult;
                Mean = Average(data);
                for (Int32 i = 0; i < UpperBound; i++)
                    AvgSum += (Single)Math.Pow(data[i] - Mean, 2);
                // The float operands widen to double for SafeDivide and Math.Sqrt, and the root is
                // narrowed back to float.
                bResult = (Single)Math.Sqrt(SafeDivide(AvgSum, (Single)UpperBound));
                average = Mean;
            }
            catch (Exception)
            {
                throw;
            }
            return bResult;
        }

        /// <summary>
        /// Arithmetic mean by plain summation in float. For an empty list the sum and count are
        /// both 0, so SafeDivide returns 0 rather than NaN.
        /// </summary>
        private static Single Average(List<Single> data)
        {
            Single Sum = 0;
            try
            {
                Int32 UpperBound = data.Count;
                for (Int32 i = 0; i < UpperBound; i++)
                    Sum +=data[i];
                return (Single)SafeDivide(Sum, UpperBound);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Double-precision mean of an array, with the same zero result for an empty array through
        /// SafeDivide.
        /// </summary>
        private static Double Average(Double[] data)
        {
            Double Sum = 0;
            try
            {
                Int32 UpperBound = data.Length;
                for (Int32 i = 0; i < UpperBound; i++)
                    Sum += data[i];
                return SafeDivide(Sum, UpperBound);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns value1 / value2, except that a zero in either operand gives 0 instead of
        /// infinity or NaN. Examples: SafeDivide(5, 0) is 0, SafeDivide(0, 0) is 0, and
        /// SafeDivide(6, 4) is 1.5. The non-short-circuit | evaluates both comparisons, which has
        /// no side effects here.
        /// </summary>
        private static Double SafeDivide(Double value1, Double value2)
        {
            Double bResult = 0;
            try
            {
                if ((value1 == 0) | (value2 == 0))
                    return bResult;
                else
                    bResult = value1 / value2;
            }
            catch
            {
            }

            return bResult;
        }
        #endregion

        #region "MaxImgValue"
        /// <summary>
        /// Turns a fraction of pixels to ignore into a pixel count and passes it, with the same
        /// arrays, to the count-based GetMaxValueIgnoringTop overload. totalPixels is the element
        /// count of the largest array, not the sum over all arrays. Without scaling, 0.01 means 1 %
        /// of those pixels. With logarithmic scaling the fraction is divided by ln(N)^1.5: for N =
        /// 1,000,000, ln N is about 13.8155, its 1.5 power about 51.35, so 0.01 gives about 194
        /// pixels.
        /// </summary>
        public static Single GetMaxValueIgnoringTop(Single maxPercentageIgnore,bool bApplyLogarithmicScaling,params short[][,] ImgArr)
        {
            int totalPixels = 0;
            foreach(short[,] ImgIn in ImgArr)
            {
                // GetUpperBound plus one is the length of a dimension; an empty dimension has
                // upper bound -1 and length 0.
                var xLength=ImgIn.GetUpperBound(0)+1;
                var yLength=ImgIn.GetUpperBound(1)+1;
                totalPixels=Math.Max(totalPixels,xLength*yLength);
            }
            // With no arrays, or only empty ones, the method returns 0 before any logarithm of 0
            // is taken.
            if (totalPixels==0) return 0;
            Single factor;
            if (bApplyLogarithmicScaling)
                factor=((Single)Math.Log(totalPixels,Math.E));
            else
                factor=1;
            // The (int) cast truncates the pixel count toward zero, so 194.7 becomes 194.
            return GetMaxValueIgnoringTop((int)(((maxPercentageIgnore)/(Math.Pow(factor,1.5)))*totalPixels),ImgArr);
        }
        #endregion

        #region "Kuwahara Filter"

        /// <summary>
        /// Tests windows of size consecutive samples and returns the anchor index and spread of the
        /// window with the largest spread. The spread is the square root of the summed squared
        /// deviations from the window mean, with no division by size. In forward mode the window
        /// starts at the anchor and extends right; in backward mode it ends at the anchor. Anchors
        /// whose own sample is below threshold are skipped. The result is (0, 0) when size is 0 or
        /// less, or when no window has a spread above 0.
        /// </summary>
        public static Tuple<int, float> KuwaharaFindMaxStDev(float[] searchArr, int size, Single threshold, bool forward)
        {

            var maxStdDev = 0f;
            var maxStdDevIndex = 0;
            if (size <= 0)
                return Tuple.Create(maxStdDevIndex, maxStdDev);
            // Anchor limits keep every window inside the array. For Length 10 and size 3, forward
            // anchors run 0..7 and backward anchors 2..9, eight windows either way.
            var startIndex = forward ? 0 : size - 1;
            var endIndex = forward ? searchArr.Length - size : searchArr.Length - 1;
            for (var limit = startIndex; limit <= endIndex; limit++)
            {
                if (searchArr[limit] < threshold)
                    continue;
                var average = 0f;
                // Window bounds for one anchor. With anchor 5 and size 3, forward covers [5,7] and
                // backward covers [3,5].
                var min = forward ? limit : limit + 1 - size;
                var max = forward ? limit + (size - 1) : limit;
                for (var j = min; j <= max; j++)
                    average += searchArr[j];
                average /= size;
                var totalSquare = 0.0f;
                for (var j = min; j <= max; j++)
                    totalSquare += (float)Math.Pow(searchArr[j] - average, 2);
                totalSquare = (float)Math.Sqrt(totalSquare);
                // The strict comparison means ties keep the earliest anchor, and a window with
                // zero spread never replaces the starting value of 0.
                if (totalSquare <= maxStdDev)
                    continue;
                maxStdDev = totalSquare;
                maxStdDevIndex = limit;

            }
            return Tuple.Create(maxStdDevIndex, maxStdDev);
        }

        /// <summary>
        /// Slides two touching windows left to right: window 1 covers [i-size, i] and window 2
        /// covers [i, i+size], each size+1 samples, sharing sample i. It returns the first i where
        /// window 2's population standard deviation exceeds threshhold, together with window 1's
        /// mean, the level just before the rise. If no window exceeds it, the last tested position,
        /// Length-size-1, is returned with its left mean. The result is (0, 0) when size is below 1
        /// or the array is not longer than 2*size.
        /// </summary>
        public static Tuple<Int32, float> KuwaharaFindplateauForward(float[] SearchArr, int size, float threshhold)
        {
            // Requiring Length > 2*size guarantees at least one position where both windows fit.
            // With Length 7 and size 3 there is exactly one, i = 3, covering [0,3] and [3,6].
            if ((SearchArr.Length <= 2 * size) | size == 0 || size < 1)
                return new Tuple<int, float>(0, 0);
            Single ave1flat = 0, ave2flat = 0;

            // Preloads size samples into each running sum. The loop adds the shared sample i to
            // window 1 and sample i+size to window 2 before using them, so each window then holds
            // size+1 samples.
            for (int i = 0; i < size; i++)
                ave1flat += SearchArr[i];
            for (int i = size; i < 2 * size; i++)
                ave2flat += SearchArr[i];
            // sizecount is the first i whose right window would run past the end, so i stops at
            // Length-size-1.
            int sizecount = SearchArr.Length - size;
            for (int i = size; i < sizecount; i++)
            {
                ave1flat += SearchArr[i];
                ave2flat += SearchArr[i + size];


                // Both windows hold size+1 samples, hence the divisor; the sums are updated
                // incrementally instead of re-summed.
                Single ave1 = ave1flat / (size + 1);
                Single ave2 = ave2flat / (size + 1);


                Single sum1 = 0;
                // Squared deviations are recomputed over every sample of each window on each step,
                // so this part costs O(size) per position.
                for (int z = i - size; z <= i; z++)
                    sum1 += (Single)Math.Pow((SearchArr[z] - ave1), 2);
                Single sum2 = 0;
                for (int z = i; z <= i + size; z++)
                    sum2 += (Single)Math.Pow((SearchArr[z] - ave2), 2);
                Single stDev1 = (Single)Math.Sqrt(sum1 / (size + 1));
                Single stDev2 = (Single)Math.Sqrt(sum2 / (size + 1));

                //look for threshhold in max's stdev

                if ((stDev2 > threshhold) || (i == (sizecount - 1)))
                    return new Tuple<int, float>(i, ave1);
                else
                {
                    // Removes the oldest sample of each window so that, after the next iteration's
                    // additions, the sums cover [i+1-size, i+1] and [i+1, i+1+size].
                    ave1flat -= SearchArr[i - size];
          
                    ave2flat -= SearchArr[i];
                }
            }
            return new Tuple<Int32, Single>(0, 0);
        }

        /// <summary>
        /// Mirror of the forward search, walking i down from Length-1-size to size. It returns the
        /// first i from the right where window 1, [i-size, i], has a population deviation above
        /// threshhold, together with window 2's mean, the level to the right of the change. If none
        /// exceeds it, i = size is returned with its right mean. The guard and the (0, 0) result
        /// match the forward search.
        /// </summary>
        public static Tuple<Int32, Single> KuwaharaFindplateauBackward(Single[] SearchArr, Int32 size, Single threshhold)
        {
            if ((SearchArr.Length <= 2 * size) | (size == 0) || size < 1)
                return new Tuple<Int32, Single>(0, 0);
            Single ave1flat = 0, ave2flat = 0;

            // Preloads the last size samples into window 2 and the size samples before them,
            // [Length-2*size, Length-1-size], into window 1.
            for (int i = (SearchArr.Length - 1); i >= (SearchArr.Length - size); i -= 1)
                ave2flat += SearchArr[i];
            for (int i = SearchArr.Length - 1 - size; i >= (SearchArr.Length - 2 * size); i -= 1)
                ave1flat += SearchArr[i];

            for (int i = SearchArr.Length - 1 - size; i >= size; i -= 1)
            {
                // Adding sample i to window 2 and sample i-size to window 1 brings both to size+1
                // samples: [i, i+size] and [i-size, i].
                ave2flat += SearchArr[i];
                ave1flat += SearchArr[i - size];


                Single ave1 = ave1flat / (size + 1);
                Single ave2 = ave2flat / (size + 1);


                Single sum1 = 0;
                for (int z = i - size; z <= i; z++)
                    sum1 += (Single)Math.Pow((SearchArr[z] - ave1), 2);
                Single sum2 = 0;
                for (int z = i; z <= i + size; z++)
                    sum2 += (Single)Math.Pow((SearchArr[z] - ave2), 2);
                Single stDev1 = (Single)Math.Sqrt(sum1 / (size + 1));
                Single stDev2 = (Single)Math.Sqrt(sum2 / (size + 1));

                //look for threshhold in max's stdev

                if ((stDev1 > threshhold) || (i == size))
                    return new Tuple<Int32, Single>(i, ave2);
                else
                {
                    // Removes sample i from window 1 and sample i+size from window 2, leaving the
                    // right sums for the next, smaller i.
                    ave1flat -= SearchArr[i];
                    ave2flat -= SearchArr[i + size];
                }
            }
            return new Tuple<Int32, Single>(0, 0);
        }

        /// <summary>
        /// One-dimensional Kuwahara-style smoothing. Each inner sample i takes the mean of
        /// whichever of its two windows, [i-size, i] or [i, i+size], has the smaller sum of squared
        /// deviations, so steps stay sharp while flat runs are averaged. Example with size 1 and
        /// {0,0,10,10}: at i=1 the windows are {0,0} (spread 0) and {0,10} (spread 50), giving 0;
        /// at i=2 they are {0,10} and {10,10}, giving 10. The step is kept.
        /// </summary>
        public static Single[] KuwaharaFilterArray(Single[] RawArr, Int32 size)
        {
            // Arrays too short for two windows, and a size below 1, return RawArr itself rather
            // than a copy, so the caller may get back the same reference.
            if ((RawArr.Length <= 2 * size) | (size == 0) || size < 1)
                return RawArr;
            Single[] QuietArr = new Single[RawArr.Length];
            Single ave1flat = 0, ave2flat = 0;

            
            // The first size samples have no full left window and are copied through unchanged
            // while window 1's sum is preloaded.
            for (int i = 0; i < size; i++)
            {
                QuietArr[i] = RawArr[i];
                ave1flat += RawArr[i];
            }
            for (int i = (size); i < 2 * size; i++)
                ave2flat += RawArr[i];

            for (int i = size; i < RawArr.Length - size; i++)
            {
                ave1flat += RawArr[i];
                ave2flat += RawArr[i + size];


                Single ave1 = ave1flat / (size + 1);
                Single ave2 = ave2flat / (size + 1);


                Single sum1 = 0;
                for (int z = i - size; z <= i; z++)
                    sum1 += (Single)Math.Pow((RawArr[z] - ave1), 2);
                Single sum2 = 0;
                for (int z = i; z <= i + size; z++)
                    sum2 += (Single)Math.Pow((RawArr[z] - ave2), 2);

                // The comparison is strict, so a tie between the two spreads picks the right-hand
                // window's mean.
                QuietArr[i] = (sum1 < sum2) ? ave1 : ave2;

                // Slides both running sums one step right, as in the plateau searches.
                ave1flat -= RawArr[i - size];
                ave2flat -= RawArr[i];

            }

            // The last size samples have no full right window and are copied through unchanged.
            for (int i = RawArr.Length - size; i < RawArr.Length; i++)
                QuietArr[i] = RawArr[i];

            return QuietArr;
        }
        
        #endregion

        #region "byte2xxx"
        /// <summary>
        /// Copies the raw memory of a float array into a new byte array, four bytes per element in
        /// the machine's byte order. Both pinned buffers are walked backwards one byte at a time.
        /// On a little-endian machine {1.0f} becomes {0x00, 0x00, 0x80, 0x3F}.
        /// </summary>
        public static Byte[] SingleToByte(Single[] FloatArr)
        {
            try
            {
                Byte[] ByteArr = new Byte[FloatArr.Length*4];
                unsafe
                {
                    fixed (Byte* tpByteArr = ByteArr)
                    {
                        fixed (float* tpFloatArr = FloatArr)
                        {
                            // Both pointers start one past the end and are pre-decremented before
                            // each copy, so bytes are copied from the last down to the first,
                            // stopping when ptByte reaches the start. An empty array copies
                            // nothing.
                            for (byte* ptByte = (tpByteArr + ByteArr.Length), ptFloat = ((Byte*)tpFloatArr + ByteArr.Length); ptByte != tpByteArr; *--ptByte = *--ptFloat) ;
                        }
                    }
                }
                return ByteArr;
            }
            catch
            {
                // Any exception, including the NullReferenceException from a null input, is turned
                // into a null return.
                return null;
            }
        }

        /// <summary>
        /// Reverse of SingleToByte. NbrPixels must equal ByteArr.Length / 4, otherwise null is
        /// returned. The integer division means up to three trailing bytes are ignored: 10 bytes
        /// with NbrPixels 2 gives two floats read from bytes 0..7.
        /// </summary>
        public static Single[] ByteToSingle(Byte[] ByteArr, Int32 NbrPixels)
        {
            try
            {
                if (NbrPixels != ByteArr.Length / 4) return null;
                Single[] FloatArr = new Single[NbrPixels];
                unsafe
                {
                    fixed (Byte* tpByteArr = ByteArr)
                    {
                        fixed (float* tpFloatArr = FloatArr)
                        {
                            // Starts from byte FloatArr.Length*4, not ByteArr.Length, so only
                            // whole floats are copied and any trailing bytes are never read.
                            for (byte* ptByte = tpByteArr + FloatArr.Length * 4, ptFloat = (((Byte*)tpFloatArr) + FloatArr.Length * 4); ptByte != tpByteArr; *--ptFloat = *--ptByte);
                        }
                    }
                }

                return FloatArr;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies a short array's raw memory into a new byte array, two bytes per element in the
        /// machine's byte order, with the same backward byte loop.
        /// </summary>
        public static Byte[] ShortToByte(short[] ShortArr)
        {
            try
            {
                Byte[] ByteArr = new Byte[ShortArr.Length*2];
                unsafe
                {
                    fixed (Byte* tpByteArr = ByteArr)
                    {
                        fixed (short* tpShortArr = ShortArr)
                        {
                            for (byte* ptByte = (tpByteArr + ByteArr.Length), ptShort = ((Byte*)tpShortArr + ByteArr.Length); ptByte != tpByteArr; *--ptByte = *--ptShort) ;
                        }
                    }
                }
                return ByteArr;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reverse of ShortToByte. NbrPixels must equal ByteArr.Length / 2, so an odd trailing byte
        /// is ignored; any other count returns null.
        /// </summary>
        public static short[] ByteToShort(Byte[] ByteArr, Int32 NbrPixels)
        {
            try
            {
                if (NbrPixels != ByteArr.Length / 2) return null;
                short[] ShortArr = new short[NbrPixels];
                unsafe
                {
                    fixed (Byte* tpByteArr = ByteArr)
                    {
                        fixed (short* tpShortArr = ShortArr)
                        {
                            for (byte* ptByte = tpByteArr + ShortArr.Length * 2, ptShort = (((Byte*)tpShortArr) + ShortArr.Length * 2); ptByte != tpByteArr; *--ptShort = *--ptByte);
                        }
                    }
                }
                return ShortArr;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies an Int32 array's raw memory into a new byte array, four bytes per element in the
        /// machine's byte order.
        /// </summary>
        public static Byte[] IntegerToByte(Int32[] ImgArr)
        {
            try
            {
                Byte[] ByteArr = new Byte[ImgArr.Length * 4];
                unsafe
                {
                    fixed (Byte* tpByteArr = ByteArr)
                    {
                        fixed (Int32* tpImgArr = ImgArr)
                        {
                            for (byte* ptByte = (tpByteArr + ByteArr.Length), ptInt = ((Byte*)tpImgArr + ByteArr.Length); ptByte != tpByteArr; *--ptByte = *--ptInt) ;
                        }
                    }
                }
                return ByteArr;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reverse of IntegerToByte. The element count is ByteArr.Length / 4, with no count
        /// parameter, so one to three trailing bytes are dropped; a null input returns null through
        /// the catch.
        /// </summary>
        public static int[] ByteToInteger(Byte[] ByteArr)
        {
            try
            {
                int[] ImgArr = new int[ByteArr.Length/4];
                unsafe
                {
                    fixed (Byte* tpByteArr = ByteArr)
                    {
                        fixed (Int32* tpImgArr = ImgArr)
                        {
                            for (byte* ptByte = tpByteArr + ImgArr.Length * 4, ptInt = (((Byte*)tpImgArr) + ImgArr.Length * 4); ptByte != tpByteArr; *--ptInt = *--ptByte);
                        }
                    }
                }
                return ImgArr;
            }
            catch
            {
                return null;
            }
        }

        #endregion

        #region "InterpolateImagePel"

        /// <summary>
        /// Bilinear sample at fractional (Col, Row) from a buffer where element (c, r) sits at
        /// c*NbrRows + r, the layout of a .NET [col,row] array. A point whose truncated coordinates
        /// fall outside the image returns 0. On the last column or row the base cell steps back
        /// one, so the 2x2 neighbourhood stays inside and the fraction reaches 1. Example: NbrCols
        /// 10 and Col 9.0 give IntCol 8 and ModCol 1, so the value comes entirely from column 9.
        /// </summary>
        private static unsafe float InterpolateImagePel(short* pImgArr, Int32 NbrCols, Int32 NbrRows, Double Col, Double Row)
        {
            int IntCol = (int)Col;
            int IntRow = (int)Row;
            if ((IntCol > (NbrCols - 1)) | (IntRow > (NbrRows - 1)) | IntCol < 0 | IntRow < 0) return 0;
            if (IntCol == NbrCols - 1) IntCol--;
            if (IntRow == (NbrRows - 1)) IntRow--;
            double ModCol = Col - IntCol;
            double ModRow = Row - IntRow;
            double ModModCol = 1 - ModCol;
            double ModModRow = 1 - ModRow;
            // Val1 is (c, r) and Val2 is (c, r+1); one column over, Val3 is (c+1, r+1) and Val4 is
            // (c+1, r). The weights are products of the fractions and their complements. Example:
            // ModCol 0.25 and ModRow 0.5 give weights 0.375, 0.125, 0.125 and 0.375 for Val1,
            // Val4, Val3 and Val2.
            short* ptImg1 = pImgArr + IntCol * NbrRows + IntRow;
            float Val1 = *ptImg1++;
            float Val2 = *ptImg1;
            ptImg1 += NbrRows;
            float Val3 = *ptImg1--;
            float Val4 = *ptImg1;
            Double Val = ModModCol * ModModRow * Val1 + ModCol * ModModRow * Val4 + ModCol * ModRow * Val3 + ModModCol * ModRow * Val2;
            return (Single)Val;
        }

        /// <summary>
        /// Float-buffer version of the bilinear sample, with the same layout, bounds rule and
        /// weights as the short version.
        /// </summary>
        private static unsafe float InterpolateImagePel(float* pImgArr, Int32 NbrCols, Int32 NbrRows, Double Col, Double Row)
        {
            int IntCol = (int)Col;
            int IntRow = (int)Row;

            if ((IntCol > (NbrCols - 1)) | (IntRow > (NbrRows - 1)) | IntCol < 0 | IntRow < 0) return 0;
            if (IntCol == NbrCols - 1) IntCol--;
            if (IntRow == (NbrRows - 1)) IntRow--;
            double ModCol = Col - IntCol;
            double ModRow = Row - IntRow;
            double ModModCol = 1 - ModCol;
            double ModModRow = 1 - ModRow;
            float* ptImg1 = pImgArr + IntCol * NbrRows + IntRow;
            float Val1 = *ptImg1++;
            float Val2 = *ptImg1;
            ptImg1 += NbrRows;
            float Val3 = *ptImg1--;
            float Val4 = *ptImg1;
            Double Val = ModModCol * ModModRow * Val1 + ModCol * ModModRow * Val4 + ModCol * ModRow * Val3 + ModModCol * ModRow * Val2;
            return (Single)Val;
        }
        #endregion

        #region "BlockSum"
        /// <summary>
        /// When CheckBounds is set, clips Rect to the array, writes the clipped rectangle back to
        /// the caller through ref, and passes it to GetPelBlockSum. Clipping keeps Right and Bottom
        /// as the last included index, and the averages divide by (Width+1)*(Height+1). Example on
        /// a 10x10 array: X -2, Y 7, Width 5, Height 5 clips to Location (0,7) and Size (3,2). A
        /// rectangle wholly outside returns 0 and leaves Rect unchanged.
        /// </summary>
        public static Single GetBlockSum(short[,] ImgArr, ref Rectangle Rect, Boolean CheckBounds)
        {
            if (CheckBounds)
            {
                // Rejects rectangles lying entirely left of, right of, above or below the array; a
                // rectangle that only touches an edge index is kept.
                if ((Rect.Right < 0) | (Rect.Left > ImgArr.GetUpperBound(0)) | (Rect.Bottom < 0) | (Rect.Top > ImgArr.GetUpperBound(1)))
                    return 0;
                int XLeft = Math.Max(0, Rect.Left);
                int XRight = Math.Min(ImgArr.GetUpperBound(0), Rect.Right);
                int YLeft = Math.Max(0, Rect.Top);
                int YRight = Math.Min(ImgArr.GetUpperBound(1), Rect.Bottom);
                Rect.Location = new Point(XLeft, YLeft);
                // Size is the difference of inclusive end indices, one less than the pixel count
                // in each direction.
                Rect.Size = new Size(XRight - XLeft, YRight - YLeft);
            }
            return GetPelBlockSum(ImgArr, Rect);
        }

        /// <summary>
        /// Float-array version with the same clipping and ref write-back.
        /// </summary>
        public static Single GetBlockSum(Single[,] ImgArr, ref Rectangle Rect, Boolean CheckBounds)
        {
            if (CheckBounds)
            {
                if ((Rect.Right < 0) | (Rect.Left > ImgArr.GetUpperBound(0)) | (Rect.Bottom < 0) | (Rect.Top > ImgArr.GetUpperBound(1)))
                    return 0;
                int XLeft = Math.Max(0, Rect.Left);
                int XRight = Math.Min(ImgArr.GetUpperBound(0), Rect.Right);
                int YLeft = Math.Max(0, Rect.Top);
                int YRight = Math.Min(ImgArr.GetUpperBound(1), Rect.Bottom);
                Rect.Location = new Point(XLeft, YLeft);
                Rect.Size = new Size(XRight - XLeft, YRight - YLeft);
            }
            return GetPelBlockSum(ImgArr, Rect);
        }

        /// <summary>
        /// Shorthand that always clips, so Rect comes back clipped.
        /// </summary>
        public static Single GetBlockSum(short[,] ImgArr, ref Rectangle Rect)
        {
            return GetBlockSum(ImgArr, ref Rect, true);
        }

        public static Single GetBlockSum(Single[,] ImgArr, ref Rectangle Rect)
        {
            return GetBlockSum(ImgArr, ref Rect, true);
        }

        /// <summary>
        /// Same clipping as GetBlockSum, but the clipped rectangle goes to GetABSPelBlockSum.
        /// </summary>
        public static Single GetABSBlockSum(Single[,] ImgArr, ref Rectangle Rect, Boolean CheckBounds)
        {
            if (CheckBounds)
            {
                if ((Rect.Right < 0) | (Rect.Left > ImgArr.GetUpperBound(0)) | (Rect.Bottom < 0) | (Rect.Top > ImgArr.GetUpperBound(1)))
                    return 0;
                int XLeft = Math.Max(0, Rect.Left);
                int XRight = Math.Min(ImgArr.GetUpperBound(0), Rect.Right);
                int YLeft = Math.Max(0, Rect.Top);
                int YRight = Math.Min(ImgArr.GetUpperBound(1), Rect.Bottom);
                Rect.Location = new Point(XLeft, YLeft);
                Rect.Size = new Size(XRight - XLeft, YRight - YLeft);
            }
            return GetABSPelBlockSum(ImgArr, Rect);
        }

        public static Single GetABSBlockSum(short[,] ImgArr, ref Rectangle Rect, Boolean CheckBounds)
        {
            if (CheckBounds)
            {
                if ((Rect.Right < 0) | (Rect.Left > ImgArr.GetUpperBound(0)) | (Rect.Bottom < 0) | (Rect.Top > ImgArr.GetUpperBound(1)))
                    return 0;
                int XLeft = Math.Max(0, Rect.Left);
                int XRight = Math.Min(ImgArr.GetUpperBound(0), Rect.Right);
                int YLeft = Math.Max(0, Rect.Top);
                int YRight = Math.Min(ImgArr.GetUpperBound(1), Rect.Bottom);
                Rect.Location = new Point(XLeft, YLeft);
                Rect.Size = new Size(XRight - XLeft, YRight - YLeft);
            }
            return GetABSPelBlockSum(ImgArr, Rect);
        }

        #endregion

        #region "BlockAvg"

        /// <summary>
        /// Divides the block sum by the pixel count of the inclusive, possibly clipped rectangle.
        /// Rect is passed by value, so the clipping done through ref changes only this local copy,
        /// which is the one the divisor reads. Example: clipped Size (3,2) gives a divisor of 4*3 =
        /// 12. The divisor is 0 only when a dimension is -1; then 0 is returned.
        /// </summary>
        public static Single GetBlockAvg(short[,] ImgArr, Rectangle Rect, Boolean CheckBounds)
        {
            Single Temp = GetBlockSum(ImgArr, ref Rect, CheckBounds);
            Int32 divisor = ((Rect.Width + 1) * (Rect.Height + 1));
            if (divisor == 0)
                return 0;
            return Temp / divisor;
        }

        /// <summary>
        /// Absolute-value counterpart, dividing GetABSBlockSum by the same inclusive pixel count.
        /// </summary>
        public static Single GetABSBlockAvg(short[,] ImgArr, Rectangle Rect, Boolean CheckBounds)
        {
            Single Temp = GetABSBlockSum(ImgArr, ref Rect, CheckBounds);
            Int32 divisor = ((Rect.Width + 1) * (Rect.Height + 1));
            if (divisor == 0)
                return 0;
            return Temp / divisor;
        }

        public static Single GetBlockAvg(Single[,] ImgArr, Rectangle Rect, Boolean CheckBounds)
        {
            Single Temp = GetBlockSum(ImgArr, ref Rect, CheckBounds);
            Int32 divisor = ((Rect.Width + 1) * (Rect.Height + 1));
            if (divisor == 0)
                return 0;
            return Temp / divisor;
        }

        /// <summary>
        /// Always clips before dividing, so edge detectors average only the pixels inside the
        /// array.
        /// </summary>
        public static Single GetBlockAvg(short[,] ImgArr, Rectangle Rect)
        {
            Single Temp = GetBlockSum(ImgArr, ref Rect, true);
            Int32 divisor = ((Rect.Width + 1) * (Rect.Height + 1));
            if (divisor == 0)
                return 0;
            return Temp / divisor;
        }

        public static Single GetBlockAvg(Single[,] ImgArr, Rectangle Rect)
        {
            Single Temp = GetBlockSum(ImgArr, ref Rect, true);
            Int32 divisor = ((Rect.Width + 1) * (Rect.Height + 1));
            if (divisor == 0)
                return 0;
            return Temp / divisor;
        }

        #endregion

        #region "BlockAvgCircle"

        /// <summary>
        /// Averages over the pixels GetBlockSumCircle reports for Rect, dividing by the count it
        /// returns instead of by the rectangle area; it returns 0 when that count is 0.
        /// </summary>
        public static Single GetBlockAvgCircle(short[,] ImgArr, RectangleF Rect)
        {
            Int32 NbrPixels = 0;
            Single Temp = GetBlockSumCircle(ImgArr, Rect, out NbrPixels);
            if (NbrPixels == 0)
                return 0;
            else
                return Temp / NbrPixels;
        }

        public static Single GetBlockAvgCircle(Single[,] ImgArr, RectangleF Rect)
        {
            Int32 NbrPixels = 0;
            Single Temp = GetBlockSumCircle(ImgArr, Rect, out NbrPixels);
            if (NbrPixels == 0)
                return 0;
            else
                return Temp / NbrPixels;
        }

        /// <summary>
        /// Complex-valued version. It returns complex zero when no pixel is counted and otherwise
        /// relies on ComplexF's division by an int.
        /// </summary>
        public static ComplexF GetBlockAvgCircle(ComplexF[,] DataArr, RectangleF Rect)
        {
            Int32 NbrPixels = 0;
            ComplexF Temp = GetBlockSumCircle(DataArr, Rect, out NbrPixels);
            if (NbrPixels == 0)
                return new ComplexF(0, 0);
            else
                return Temp / NbrPixels;
        }
        #endregion

        #region "Max Min in Circle"

        /// <summary>
        /// Anchors a DetWidth detector at each integer pixel inside a circle centred on Rect's
        /// centre, with radius half of Rect's height. It returns the largest detector average and
        /// passes out the smallest through MinValue. With Threshold set, positions whose
        /// thresholded average counts no pixels are skipped. MaxValue starts at 0, so a region
        /// whose averages are all negative reports 0. If no detector is evaluated, MinValue stays
        /// Single.MaxValue.
        /// </summary>
        public static Single GetMaxMinInCircle(short[,] ImgArr, RectangleF Rect, Int32 DetWidth,out Single MinValue,Boolean Threshold=false,Int16 thresholdVal=0)
        {
            MinValue = Single.MaxValue;
            if ((Rect.Right < 0) | (Rect.Left > ImgArr.GetUpperBound(0)) | (Rect.Bottom < 0) | (Rect.Top > ImgArr.GetUpperBound(1)))
                return 0;
            Single ShiftX = (Rect.Left + Rect.Right) / 2;
            Single ShiftY = (Rect.Top + Rect.Bottom) / 2;
            int ptCLeft = Math.Max(0, (int)Rect.Left);
            // Columns run from floor(Left) to floor(Right)+1, clipped to the array, one column
            // past Right so a partly covered right edge is still tried.
            int ptCRight = Math.Min(ImgArr.GetUpperBound(0), (int)Rect.Right + 1);

            int Slope1;
            int Slope2;
            double SlopDot5;
            double Squa;
            Single Value;
            Rectangle DetRect;
            // The radius comes from the height only. Rect's width sets the column range but not
            // the circle, so a non-square Rect still gives a circle.
            Double RSqua = Math.Pow(((Rect.Bottom - Rect.Top) / 2.0), 2);
            Single MaxValue = 0;
            MinValue = Single.MaxValue;
            for (int i = ptCLeft; i <= ptCRight; i++)
            {
                // Squa is r^2 - dx^2; a negative value means column i lies outside the circle, and
                // that column is skipped. Example: centre (5,5), r = 3, column 7 gives Squa 9 - 4
                // = 5 and half-chord 2.236, so rows run from 3 to 7.
                Squa = RSqua - Math.Pow((i - ShiftX), 2);
                if (Squa >= 0)
                {
                    SlopDot5 = Math.Sqrt(Squa);
                    // A half-chord of at most 0.5 collapses to the centre row, ceil(ShiftY) to
                    // floor(ShiftY). That is one row when ShiftY is a whole number and no rows
                    // otherwise: ShiftY 5.5 gives 6 to 5.
                    if (SlopDot5 <= 0.5)
                    {
                        Slope1 = (int)(ShiftY + 0.999);
                        Slope2 = (int)(ShiftY);
                    }
                    else
                    {
                        // Adding 0.999 before truncating rounds the top row up, so only rows
                        // inside the chord are used: 5 - 2.236 + 0.999 truncates to 3.
                        Slope1 = (int)(ShiftY - SlopDot5 + 0.999);
                        Slope2 = (int)(ShiftY + SlopDot5);
                    }
                    // Clamps both row limits into 0..last row; if both lie past the same edge they
                    // collapse onto that edge row.
                    Slope1 = Math.Max(0, Slope1);
                    Slope2 = Math.Max(0, Slope2);
                    Slope1 = Math.Min(ImgArr.GetUpperBound(1), Slope1);
                    Slope2 = Math.Min(ImgArr.GetUpperBound(1), Slope2);

                    for (int j = Slope1; j <= Slope2; j++)
                    {
                        // The detector is anchored with its top-left corner at (i, j), not centred
                        // on the pixel.
                        DetRect = new Rectangle(i, j, DetWidth, DetWidth);
                        if (Threshold)
                        {
                            int NbrPixels;
                            // This overload also reports how many pixels it used; when that count
                            // is 0, the position is left out of both max and min.
                            Value = GetBlockAvgCircle(ImgArr, DetRect,thresholdVal,out NbrPixels);
                            if (NbrPixels == 0) continue;
                            if (Value > MaxValue)
                                MaxValue = Value;
                            if (Value < MinValue)
                                MinValue = Value;
                        }
                        else
                        {
                            Value = GetBlockAvgCircle(ImgArr, DetRect);
                            if (Value > MaxValue)
                                MaxValue = Value;
                            if (Value < MinValue)
                                MinValue = Value;
                        }
                    }
                }
            }
            return MaxValue;
        }

        /// <summary>
        /// Float-image version of the circular scan, with the same geometry; here the threshold and
        /// plain branches share one max/min update.
        /// </summary>
        public static Single GetMaxMinInCircle(Single[,] ImgArr, RectangleF Rect, Int32 DetWidth, out Single MinValue, Boolean Threshold = false, Single thresholdVal = 0)
        {
            MinValue = Single.MaxValue;
            if ((Rect.Right < 0) | (Rect.Left > ImgArr.GetUpperBound(0)) | (Rect.Bottom < 0) | (Rect.Top > ImgArr.GetUpperBound(1)))
                return 0;
            Single ShiftX = (Rect.Left + Rect.Right) / 2;
            Single ShiftY = (Rect.Top + Rect.Bottom) / 2;
            int ptCLeft = Math.Max(0, (int)Rect.Left);
            int ptCRight = Math.Min(ImgArr.GetUpperBound(0), (int)Rect.Right + 1);

            int Slope1;
            int Slope2;
            double SlopDot5;
            double Squa;
            Single Value;
            Rectangle DetRect;
            Double RSqua = Math.Pow(((Rect.Bottom - Rect.Top) / 2.0), 2);
            Single MaxValue = 0;
            MinValue = Single.MaxValue;
            for (int i = ptCLeft; i <= ptCRight; i++)
            {
                Squa = RSqua - Math.Pow((i - ShiftX), 2);
                if (Squa >= 0)
                {
                    SlopDot5 = Math.Sqrt(Squa);
                    if (SlopDot5 <= 0.5)
                    {
                        Slope1 = (int)(ShiftY + 0.999);
                        Slope2 = (int)(ShiftY);
                    }
                    else
                    {
                        Slope1 = (int)(ShiftY - SlopDot5 + 0.999);
                        Slope2 = (int)(ShiftY + SlopDot5);
                    }
                    Slope1 = Math.Max(0, Slope1);
                    Slope2 = Math.Max(0, Slope2);
                    Slope1 = Math.Min(ImgArr.GetUpperBound(1), Slope1);
                    Slope2 = Math.Min(ImgArr.GetUpperBound(1), Slope2);

                    for (int j = Slope1; j <= Slope2; j++)
                    {
                        DetRect = new Rectangle(i, j, DetWidth, DetWidth);
                        if (Threshold)
                        {
                            int NbrPixels;
                            Value = GetBlockAvgCircle(ImgArr, DetRect,thresholdVal,out NbrPixels);
                            if (NbrPixels == 0) continue;
                        }
                        else
                            Value = GetBlockAvgCircle(ImgArr, DetRect);
                        if (Value > MaxValue)
                            MaxValue = Value;
                        if (Value < MinValue)
                            MinValue = Value;
                    }
                }
            }
            return MaxValue;
        }

        #endregion

        #region "StdDev in Circle"
        
        /// <summary>
        /// Collects detector averages over the same circular scan and returns their population
        /// standard deviation, handing the list back through VDValuesList. Averages exactly equal
        /// to 0 are left out, and the count reported by the thresholded average is not checked in
        /// this scan. An empty list gives 0. A Rect wholly outside the array returns 0 with a new
        /// empty list.
        /// </summary>
        public static Single GetStdDevInCircle(Single[,] ImgArr, RectangleF Rect, Int32 DetWidth,out List<Single> VDValuesList,Single thresholdValue=0)
        {

            if ((Rect.Right < 0) | (Rect.Left > ImgArr.GetUpperBound(0)) | (Rect.Bottom < 0) | (Rect.Top > ImgArr.GetUpperBound(1)))
            {
                VDValuesList = new List<Single>();
                return 0;
            }
            Single ShiftX = (Rect.Left + Rect.Right) / 2;
            Single ShiftY = (Rect.Top + Rect.Bottom) / 2;
            int ptCLeft = Math.Max(0, (int)Rect.Left);
            int ptCRight = Math.Min(ImgArr.GetUpperBound(0), (int)Rect.Right + 1);
            int Slope1;
            int Slope2;
            double SlopDot5;
            double Squa;
            Single Value;
            Rectangle DetRect;
            Double RSqua = Math.Pow(((Rect.Bottom - Rect.Top) / 2.0), 2);
            List<Single> ValuesList = new List<Single>();

            for (int i = ptCLeft; i <= ptCRight; i++)
            {
                Squa = RSqua - Math.Pow((i - ShiftX), 2);
                if (Squa >= 0)
                {
                    SlopDot5 = Math.Sqrt(Squa);
                    if (SlopDot5 <= 0.5)
                    {
                        Slope1 = (int)(ShiftY + 0.999);
                        Slope2 = (int)(ShiftY);
                    }
                    else
                    {
                        Slope1 = (int)(ShiftY - SlopDot5 + 0.999);
                        Slope2 = (int)(ShiftY + SlopDot5);
                    }
                    Slope1 = Math.Max(0, Slope1);
                    Slope2 = Math.Max(0, Slope2);
                    Slope1 = Math.Min(ImgArr.GetUpperBound(1), Slope1);
                    Slope2 = Math.Min(ImgArr.GetUpperBound(1), Slope2);

                    for (int j = Slope1; j <= Slope2; j++)
                    {
                        DetRect = new Rectangle(i, j, DetWidth, DetWidth);
                        int NbrPixels;
                        Value = GetBlockAvgCircle(ImgArr, DetRect,thresholdValue,out NbrPixels);
                        // Only non-zero averages enter the list, so zero-valued positions change
                        // neither the spread nor the list length.
                        if (Value!=0)
                            ValuesList.Add(Value);
                    }
                }
            }

            Single ave = 0;
            // CalcStdDev divides by the list count, the population form; the mean it returns
            // through ave is not passed on.
            Single StDev = CalcStdDev(ValuesList,out ave);
            VDValuesList = ValuesList;
            return StDev;
        }

        /// <summary>
        /// Short-image version of the circular standard-deviation scan, with an Int16 threshold.
        /// </summary>
        public static Single GetStdDevInCircle(short[,] ImgArr, RectangleF Rect, Int32 DetWidth, out List<Single> VDValuesList, Int16 thresholdValue = 0)
        {
            if ((Rect.Right < 0) | (Rect.Left > ImgArr.GetUpperBound(0)) | (Rect.Bottom < 0) | (Rect.Top > ImgArr.GetUpperBound(1)))
            {
                VDValuesList = new List<Single>();
                return 0;
            }
            Single ShiftX = (Rect.Left + Rect.Right) / 2;
            Single ShiftY = (Rect.Top + Rect.Bottom) / 2;
            int ptCLeft = Math.Max(0, (int)Rect.Left);
            int ptCRight = Math.Min(ImgArr.GetUpperBound(0), (int)Rect.Right + 1);
            int Slope1;
            int Slope2;
            double SlopDot5;
            double Squa;
            Single Value;
            Rectangle DetRect;
            Double RSqua = Math.Pow(((Rect.Bottom - Rect.Top) / 2.0), 2);
            List<Single> ValuesList = new List<Single>();

            for (int i = ptCLeft; i <= ptCRight; i++)
            {
                Squa = RSqua - Math.Pow((i - ShiftX), 2);
                if (Squa >= 0)
                {
                    SlopDot5 = Math.Sqrt(Squa);
                    if (SlopDot5 <= 0.5)
                    {
                        Slope1 = (int)(ShiftY + 0.999);
                        Slope2 = (int)(ShiftY);
                    }
                    else
                    {
                        Slope1 = (int)(ShiftY - SlopDot5 + 0.999);
                        Slope2 = (int)(ShiftY + SlopDot5);
                    }
                    Slope1 = Math.Max(0, Slope1);
                    Slope2 = Math.Max(0, Slope2);
                    Slope1 = Math.Min(ImgArr.GetUpperBound(1), Slope1);
                    Slope2 = Math.Min(ImgArr.GetUpperBound(1), Slope2);

                    for (int j = Slope1; j <= Slope2; j++)
                    {
                        DetRect = new Rectangle(i, j, DetWidth, DetWidth);
                        int NbrPixels;
                        Value = GetBlockAvgCircle(ImgArr, DetRect,thresholdValue,out NbrPixels);
                        if (Value!=0)
                            ValuesList.Add(Value);
                    }
                }
            }

            Single ave = 0;
            Single StDev = CalcStdDev(ValuesList,out ave);
            VDValuesList = ValuesList;
            return StDev;
        }

        #endregion

        #region "MaxMinInRectangle"

        /// <summary>
        /// Rectangle counterpart of the max/min scan. Every pixel from Left..Right and Top..Bottom,
        /// both ends inclusive and clipped to the array, anchors a detector. Example: Rect (2, 3,
        /// 4, 1) covers columns 2..6 and rows 3..4, ten positions. Any exception during the scan
        /// makes the method return -1 and set MinValue to -1 instead of passing the exception on.
        /// </summary>
        public static Single GetMaxMinInRectangle(Single[,] ImgArr, Rectangle Rect, Int32 DetWidth, out Single MinValue, Boolean Threshold = false, Single thresholdVal = 0)
        {
            MinValue = Single.MaxValue;
            if ((Rect.Right < 0) | (Rect.Left > ImgArr.GetUpperBound(0)) | (Rect.Bottom < 0) | (Rect.Top > ImgArr.GetUpperBound(1)))
                return 0;
            Single MaxValue = 0;
            MinValue = Single.MaxValue;
            Single Value;
            Rectangle DetRect;
            int NbrCols = ImgArr.GetUpperBound(0) + 1;
            int NbrRows = ImgArr.GetUpperBound(1) + 1;
            // Rect.Right and Rect.Bottom (X+Width, Y+Height) are used as inclusive limits and
            // clamped to the last column and row.
            int XLeft = Math.Max(0, Rect.Left);
            int XRight = Math.Min(NbrCols - 1, Rect.Right);
            int YTop = Math.Max(0, Rect.Top);
            int YBottom = Math.Min(NbrRows - 1, Rect.Bottom);
            try
            {
                for (int i = XLeft; i <= XRight; i++)
                {
                    for (int j = YTop; j <= YBottom; j++)
                    {
                        DetRect = new Rectangle(i, j, DetWidth, DetWidth);
                        if (Threshold)
                        {
                            int NbrPixels;
                            Value = GetBlockAvgCircle(ImgArr, DetRect,thresholdVal,out NbrPixels);
                            if (NbrPixels == 0) continue;
                            if (Value > MaxValue)
                                MaxValue = Value;
                            if (Value < MinValue)
                                MinValue = Value;
                        }
                        else
                        {
                            Value = GetBlockAvgCircle(ImgArr, DetRect);
                            if (Value > MaxValue)
                                MaxValue = Value;
                            if (Value < MinValue)
                                MinValue = Value;
                        }
                    }
                }
                return MaxValue;
            }
            catch
            {
                MinValue = -1;
                return -1;
            }
        }

        /// <summary>
        /// Short-image version of the rectangle max/min scan, with an Int16 threshold and the same
        /// -1 result on failure.
        /// </summary>
        public static Single GetMaxMinInRectangle(short[,] ImgArr, Rectangle Rect, Int32 DetWidth, out Single MinValue, Boolean Threshold = false,Int16 thresholdVal=0)
        {
            MinValue = Single.MaxValue;
            if ((Rect.Right < 0) | (Rect.Left > ImgArr.GetUpperBound(0)) | (Rect.Bottom < 0) | (Rect.Top > ImgArr.GetUpperBound(1)))
                return 0;
            Single MaxValue = 0;
            MinValue = Single.MaxValue;
            Single Value;
            Rectangle DetRect;
            int NbrCols = ImgArr.GetUpperBound(0) + 1;
            int NbrRows = ImgArr.GetUpperBound(1) + 1;
            int XLeft = Math.Max(0, Rect.Left);
            int XRight = Math.Min(NbrCols - 1, Rect.Right);
            int YTop = Math.Max(0, Rect.Top);
            int YBottom = Math.Min(NbrRows - 1, Rect.Bottom);
            try
            {
                for (int i = XLeft; i <= XRight; i++)
                {
                    for (int j = YTop; j <= YBottom; j++)
                    {
                        DetRect = new Rectangle(i, j, DetWidth, DetWidth);
                        if (Threshold)
                        {
                            int NbrPixels;
                            Value = GetBlockAvgCircle(ImgArr, DetRect,thresholdVal,out NbrPixels);
                            if (NbrPixels == 0) continue;
                            if (Value > MaxValue)
                                MaxValue = Value;
                            if (Value < MinValue)
                                MinValue = Value;
                        }
                        else
                        {
                            Value = GetBlockAvgCircle(ImgArr, DetRect);
                            if (Value > MaxValue)
                                MaxValue = Value;
                            if (Value < MinValue)
                                MinValue = Value;
                        }
                    }
                }
                return MaxValue;
            }
            catch
            {
                MinValue = -1;
                return -1;
            }
        }
        #endregion

        #region "StdDev in Rectangle"
        
        /// <summary>
        /// Population standard deviation of the non-zero detector averages over the inclusive,
        /// clipped rectangle. Positions whose thresholded average counts no pixels are skipped
        /// before the zero test. An exception gives -1 and an empty list; an out-of-bounds Rect
        /// gives 0 and an empty list.
        /// </summary>
        public static Single GetStdDevInRectangle(short[,] ImgArr, Rectangle Rect, Int32 DetWidth, out List<Single> VDValuesList, Int16 thresholdValue = 0)
        {
            if ((Rect.Right < 0) | (Rect.Left > ImgArr.GetUpperBound(0)) | (Rect.Bottom < 0) | (Rect.Top > ImgArr.GetUpperBound(1)))
            {
                VDValuesList = new List<Single>();
                return 0;
            }
            Rectangle DetRect;
            int NbrCols = ImgArr.GetUpperBound(0) + 1;
            int NbrRows = ImgArr.GetUpperBound(1) + 1;
            int XLeft = Math.Max(0, Rect.Left);
            int XRight = Math.Min(NbrCols - 1, Rect.Right);
            int YTop = Math.Max(0, Rect.Top);
            int YBottom = Math.Min(NbrRows - 1, Rect.Bottom);
            try
            {
                List<Single> ValuesList = new List<Single>();

                for (int i = XLeft; i <= XRight; i++)
                {
                    for (int j = YTop; j <= YBottom; j++)
                    {
                        DetRect = new Rectangle(i, j, DetWidth, DetWidth);
                        int NbrPixels;
                        Single Value = GetBlockAvgCircle(ImgArr, DetRect,thresholdValue,out NbrPixels);
                        if (NbrPixels == 0)
                            continue;
                        if (Value!=0)
                            ValuesList.Add(Value);
                    }
                }
                Single ave = 0;
                Single StDev = CalcStdDev(ValuesList,out ave);
                VDValuesList = ValuesList;
                return StDev;
            }
            catch
            {
                VDValuesList=new List<Single>();
                return -1;
            }
        }

        /// <summary>
        /// Float-image version of the rectangle standard-deviation scan, with the same skip rules
        /// and failure results.
        /// </summary>
        public static Single GetStdDevInRectangle(Single[,] ImgArr, Rectangle Rect, Int32 DetWidth, out List<Single> VDValuesList,Single thresholdValue=0)
        {
            if ((Rect.Right < 0) | (Rect.Left > ImgArr.GetUpperBound(0)) | (Rect.Bottom < 0) | (Rect.Top > ImgArr.GetUpperBound(1)))
            {
                VDValuesList = new List<Single>();
                return 0;
            }
            Rectangle DetRect;
            int NbrCols = ImgArr.GetUpperBound(0) + 1;
            int NbrRows = ImgArr.GetUpperBound(1) + 1;
            int XLeft = Math.Max(0, Rect.Left);
            int XRight = Math.Min(NbrCols - 1, Rect.Right);
            int YTop = Math.Max(0, Rect.Top);
            int YBottom = Math.Min(NbrRows - 1, Rect.Bottom);
            try
            {
                List<Single> ValuesList = new List<Single>();

                for (int i = XLeft; i <= XRight; i++)
                {
                    for (int j = YTop; j <= YBottom; j++)
                    {
                        DetRect = new Rectangle(i, j, DetWidth, DetWidth);
                        int NbrPixels;
                        Single Value = GetBlockAvgCircle(ImgArr, DetRect,thresholdValue,out NbrPixels);
                        if (NbrPixels == 0) continue;
                        if (Value!=0)
                            ValuesList.Add(Value);
                    }
                }
                Single ave = 0;
                Single StDev = CalcStdDev(ValuesList,out ave);
                VDValuesList = ValuesList;
                return StDev;
            }
            catch
            {
                VDValuesList = new List<Single>();
                return -1;
            }
        }
        #endregion

        #region "MaxMinInEllipse"

        /// <summary>
        /// Ellipse scan centred on Rect's centre, with horizontal semi-axis (Right-Left+1)/2 and
        /// vertical semi-axis (Bottom-Top+1)/2. For each column the half-height is b*sqrt(1 -
        /// dx^2/a^2). Example: Left 0, Right 9, Top 0, Bottom 5 gives centre (4.5, 2.5), a = 5 and
        /// b = 3. Column 2 has dx^2 6.25 and half-height sqrt(9*0.75) = 2.598, so rows 0..5. Max
        /// and min start and skip as in the circle scan.
        /// </summary>
        public static Single GetMaxMinInEllipse(Single[,] ImgArr, RectangleF Rect, Int32 DetWidth, out Single MinValue, Boolean Threshold = false, Single thresholdVal = 0)
        {
            Single MaxValue = 0;
            MinValue = Single.MaxValue;
            if ((Rect.Right < 0) | (Rect.Left > ImgArr.GetUpperBound(0)) | (Rect.Bottom < 0) | (Rect.Top > ImgArr.GetUpperBound(1)))
            {
                return 0;
            }

            int ptCLeft = Math.Max(0, (int)Rect.Left);
            // Both column limits are clamped on both sides, so the scan runs from floor(Left) to
            // floor(Right)+1 inside the array.
            ptCLeft = Math.Min(ptCLeft, ImgArr.GetUpperBound(0));
            int ptCRight = Math.Max((int)Rect.Right + 1, 0);
            ptCRight = Math.Min(ptCRight, ImgArr.GetUpperBound(0));
            int Slope1;
            int Slope2;
            Single SlopDot5;
            Single Value;
            PointF ptCenter = new PointF();
            ptCenter.X = (Rect.Left + Rect.Right) / 2;
            ptCenter.Y = (Rect.Top + Rect.Bottom) / 2;
            // The +1 widens each axis by one pixel so that the end columns and rows of Rect lie
            // within the ellipse.
            double ptCenterR2 = Math.Pow(((Rect.Right - Rect.Left + 1) / 2.0), 2);
            double ptCenterC2 = Math.Pow(((Rect.Bottom - Rect.Top + 1) / 2.0), 2);
            Rectangle DetRect;
            try
            {
                for (int i = ptCLeft; i <= ptCRight; i++)
                {
                    SlopDot5 = (Single)(Math.Sqrt(ptCenterC2 * (1 - (((Single)Math.Pow((i - ptCenter.X), 2)) / ptCenterR2))));
                    // A column outside the ellipse gives the square root of a negative number,
                    // which is NaN. NaN takes the centre-row branch, so such a column still
                    // samples the centre row when ptCenter.Y is a whole number.
                    if (SlopDot5 <= 0.5 | double.IsNaN(SlopDot5))
                    {
                        Slope1 = (int)(ptCenter.Y + 0.999);
                        Slope2 = (int)ptCenter.Y;
                    }
                    else
                    {
                        Slope1 = (int)(ptCenter.Y - SlopDot5 + 0.999);
                        Slope2 = (int)(ptCenter.Y + SlopDot5);
                    }
                    Slope1 = Math.Max(0, Slope1);
                    Slope2 = Math.Max(0, Slope2);
                    Slope1 = Math.Min(ImgArr.GetUpperBound(1), Slope1);
                    Slope2 = Math.Min(ImgArr.GetUpperBound(1), Slope2);

                    for (int j = Slope1; j <= Slope2; j++)
                    {
                        DetRect = new Rectangle(i, j, DetWidth, DetWidth);
                        if (Threshold)
                        {
                            int NbrPixels;
                            Value = GetBlockAvgCircle(ImgArr, DetRect, thresholdVal, out NbrPixels);
                            if (NbrPixels == 0) continue;
                            if (Value > MaxValue)
                                MaxValue = Value;
                            if (Value < MinValue)
                                MinValue = Value;
                        }
                        else
                        {
                            Value = GetBlockAvgCircle(ImgArr, DetRect);
                            if (Value > MaxValue)
                                MaxValue = Value;
                            if (Value < MinValue)
                                MinValue = Value;
                        }
                    }
                }
                return MaxValue;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Short-image version of the ellipse max/min scan, with an Int16 threshold.
        /// </summary>
        public static Single GetMaxMinInEllipse(short[,] ImgArr, RectangleF Rect, Int32 DetWidth, out Single MinValue, Boolean Threshold = false, Int16 thresholdVal = 0)
        {
            Single MaxValue = 0;
            MinValue = Single.MaxValue;
            if ((Rect.Right < 0) | (Rect.Left > ImgArr.GetUpperBound(0)) | (Rect.Bottom < 0) | (Rect.Top > ImgArr.GetUpperBound(1)))
            {
                return 0;
            }

            int ptCLeft = Math.Max(0, (int)Rect.Left);
            ptCLeft = Math.Min(ptCLeft, ImgArr.GetUpperBound(0));
            int ptCRight = Math.Max((int)Rect.Right + 1, 0);
            ptCRight = Math.Min(ptCRight, ImgArr.GetUpperBound(0));
            int Slope1;
            int Slope2;
            Single SlopDot5;
            Single Value;
            PointF ptCenter = new PointF();
            ptCenter.X = (Rect.Left + Rect.Right) / 2;
            ptCenter.Y = (Rect.Top + Rect.Bottom) / 2;
            double ptCenterR2 = Math.Pow(((Rect.Right - Rect.Left + 1) / 2.0), 2);
            double ptCenterC2 = Math.Pow(((Rect.Bottom - Rect.Top + 1) / 2.0), 2);
            Rectangle DetRect;
            try
            {
                for (int i = ptCLeft; i <= ptCRight; i++)
                {
                    SlopDot5 = (Single)(Math.Sqrt(ptCenterC2 * (1 - (((Single)Math.Pow((i - ptCenter.X), 2)) / ptCenterR2))));
                    if (SlopDot5 <= 0.5 | double.IsNaN(SlopDot5))
                    {
                        Slope1 = (int)(ptCenter.Y + 0.999);
                        Slope2 = (int)ptCenter.Y;
                    }
                    else
                    {
                        Slope1 = (int)(ptCenter.Y - SlopDot5 + 0.999);
                        Slope2 = (int)(ptCenter.Y + SlopDot5);
                    }
                    Slope1 = Math.Max(0, Slope1);
                    Slope2 = Math.Max(0, Slope2);
                    Slope1 = Math.Min(ImgArr.GetUpperBound(1), Slope1);
                    Slope2 = Math.Min(ImgArr.GetUpperBound(1), Slope2);

                    for (int j = Slope1; j <= Slope2; j++)
                    {
                        DetRect = new Rectangle(i, j, DetWidth, DetWidth);
                        if (Threshold)
                        {
                            int NbrPixels;
                            Value = GetBlockAvgCircle(ImgArr, DetRect, thresholdVal, out NbrPixels);
                            if (NbrPixels == 0) continue;
                            if (Value > MaxValue)
                                MaxValue = Value;
                            if (Value < MinValue)
                                MinValue = Value;
                        }
                        else
                        {
                            Value = GetBlockAvgCircle(ImgArr, DetRect);
                            if (Value > MaxValue)
                                MaxValue = Value;
                            if (Value < MinValue)
                                MinValue = Value;
                        }
                    }
                }
                return MaxValue;
            }
            catch
            {
                throw;
            }
        }
        #endregion

        #region "StdDev in Ellipse"
        
        /// <summary>
        /// Population standard deviation of the non-zero detector averages over the ellipse scan.
        /// Positions with a zero pixel count are skipped, and exceptions reach the caller. An
        /// out-of-bounds Rect gives 0 and an empty list.
        /// </summary>
        public static Single GetStdDevInEllipse(Single[,] ImgArr, RectangleF Rect, Int32 DetWidth, out List<Single> VDValuesList, Single thresholdValue = 0)
        {
            if ((Rect.Right < 0) | (Rect.Left > ImgArr.GetUpperBound(0)) | (Rect.Bottom < 0) | (Rect.Top > ImgArr.GetUpperBound(1)))
            {
                VDValuesList = new List<Single>();
                return 0;
            }
            int ptCLeft = Math.Max(0, (int)Rect.Left);
            ptCLeft = Math.Min(ptCLeft, ImgArr.GetUpperBound(0));
            int ptCRight = Math.Max((int)Rect.Right + 1, 0);
            ptCRight = Math.Min(ptCRight, ImgArr.GetUpperBound(0));
            int Slope1;
            int Slope2;
            Single SlopDot5;
            Single Value;
            PointF ptCenter = new PointF();
            ptCenter.X = (Rect.Left + Rect.Right) / 2;
            ptCenter.Y = (Rect.Top + Rect.Bottom) / 2;
            double ptCenterR2 = Math.Pow(((Rect.Right - Rect.Left + 1) / 2.0), 2);
            double ptCenterC2 = Math.Pow(((Rect.Bottom - Rect.Top + 1) / 2.0), 2);
            Rectangle DetRect;
            try
            {
                List<Single> ValuesList = new List<Single>();

                for (int i = ptCLeft; i <= ptCRight; i++)
                {
                    SlopDot5 = (Single)(Math.Sqrt(ptCenterC2 * (1 - (((Single)Math.Pow((i - ptCenter.X), 2)) / ptCenterR2))));
                    if ((SlopDot5 <= 0.5) | double.IsNaN(SlopDot5))
                    {
                        Slope1 = (int)(ptCenter.Y + 0.999);
                        Slope2 = (int)(ptCenter.Y);
                    }
                    else
                    {
                        Slope1 = (int)(ptCenter.Y - SlopDot5 + 0.999);
                        Slope2 = (int)(ptCenter.Y + SlopDot5);
                    }
                    Slope1 = Math.Max(0, Slope1);
                    Slope2 = Math.Max(0, Slope2);
                    Slope1 = Math.Min(ImgArr.GetUpperBound(1), Slope1);
                    Slope2 = Math.Min(ImgArr.GetUpperBound(1), Slope2);
                    for (int j = Slope1; j <= Slope2; j++)
                    {
                        DetRect = new Rectangle(i, j, DetWidth, DetWidth);
                        int NbrPixels;
                        Value = GetBlockAvgCircle(ImgArr, DetRect,thresholdValue, out NbrPixels);
                        if (NbrPixels == 0) continue;
                        if (Value!=0)
                            ValuesList.Add(Value);
                    }
                }
                Single ave = 0;
                Single StDev = CalcStdDev(ValuesList,out ave);
                VDValuesList = ValuesList;
                return StDev;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Short-image version of the ellipse standard-deviation scan, with an Int16 threshold.
        /// </summary>
        public static Single GetStdDevInEllipse(short[,] ImgArr, RectangleF Rect, Int32 DetWidth, out List<Single> VDValuesList, Int16 thresholdValue = 0)
        {
            if ((Rect.Right < 0) | (Rect.Left > ImgArr.GetUpperBound(0)) | (Rect.Bottom < 0) | (Rect.Top > ImgArr.GetUpperBound(1)))
            {
                VDValuesList = new List<Single>();
                return 0;
            }
            int ptCLeft = Math.Max(0, (int)Rect.Left);
            ptCLeft = Math.Min(ptCLeft, ImgArr.GetUpperBound(0));
            int ptCRight = Math.Max((int)Rect.Right + 1, 0);
            ptCRight = Math.Min(ptCRight, ImgArr.GetUpperBound(0));
            int Slope1;
            int Slope2;
            Single SlopDot5;
            Single Value;
            PointF ptCenter = new PointF();
            ptCenter.X = (Rect.Left + Rect.Right) / 2;
            ptCenter.Y = (Rect.Top + Rect.Bottom) / 2;
            double ptCenterR2 = Math.Pow(((Rect.Right - Rect.Left + 1) / 2.0), 2);
            double ptCenterC2 = Math.Pow(((Rect.Bottom - Rect.Top + 1) / 2.0), 2);
            Rectangle DetRect;
            try
            {
                List<Single> ValuesList = new List<Single>();

                for (int i = ptCLeft; i <= ptCRight; i++)
                {
                    SlopDot5 = (Single)(Math.Sqrt(ptCenterC2 * (1 - (((Single)Math.Pow((i - ptCenter.X), 2)) / ptCenterR2))));
                    if ((SlopDot5 <= 0.5) | double.IsNaN(SlopDot5))
                    {
                        Slope1 = (int)(ptCenter.Y + 0.999);
                        Slope2 = (int)(ptCenter.Y);
                    }
                    else
                    {
                        Slope1 = (int)(ptCenter.Y - SlopDot5 + 0.999);
                        Slope2 = (int)(ptCenter.Y + SlopDot5);
                    }
                    Slope1 = Math.Max(0, Slope1);
                    Slope2 = Math.Max(0, Slope2);
                    Slope1 = Math.Min(ImgArr.GetUpperBound(1), Slope1);
                    Slope2 = Math.Min(ImgArr.GetUpperBound(1), Slope2);
                    for (int j = Slope1; j <= Slope2; j++)
                    {
                        DetRect = new Rectangle(i, j, DetWidth, DetWidth);
                        int NbrPixels;
                        Value = GetBlockAvgCircle(ImgArr, DetRect,thresholdValue, out NbrPixels);
                        if (NbrPixels == 0) continue;
                        if (Value!=0)
                            ValuesList.Add(Value);
                    }
                }
                Single ave = 0;
                Single StDev = CalcStdDev(ValuesList,out ave);
                VDValuesList = ValuesList;
                return StDev;
            }
            catch
            {
                throw;
            }
        }

        #endregion

        #region "Block Avg in Ellipse
        /// <summary>
        /// Averages over the pixels GetBlockSumEllipse reports for Rect, dividing by its returned
        /// count; a zero count gives 0.
        /// </summary>
        public static Single GetBlockAvgEllipse(short[,] ImgArr, RectangleF Rect)
        {
            Int32 NbrPixels = 0;
            Single Temp = GetBlockSumEllipse(ImgArr, Rect, out NbrPixels);
            if (NbrPixels == 0)
                return 0;
            else
                return Temp / NbrPixels;
        }

        public static Single GetBlockAvgEllipse(Single[,] ImgArr, RectangleF Rect)
        {
            Int32 NbrPixels = 0;
            Single Temp = GetBlockSumEllipse(ImgArr, Rect, out NbrPixels);
            if (NbrPixels == 0)
                return 0;
            else
                return Temp / NbrPixels;
        }
        #endregion

        #region "Misc Avg, Min, Max"

        /// <summary>
        /// Mean, min and max of the strictly positive detector averages, taken over every pixel as
        /// the detector's anchor via GetBlockAvg, which clips at the edges. The returned values
        /// come from a parallel pass over column sub-ranges. Each worker keeps its own tuple of
        /// (total, count, min, max), and the final delegate merges the tuples under pLock. If no
        /// average is positive, all three results are 0. Exceptions reach the caller.
        /// </summary>
        public static Single GetAvgValueWithDetector(Single[,] ImgArr, Int32 DetWidth, out Single MinValue, out Single MaxValue)
        {
            try
            {
                Int32 NbrCols = ImgArr.GetUpperBound(0) + 1;
                int NbrRows = ImgArr.GetUpperBound(1) + 1;
                Single Avg = 0;
                double total = 0;
                Single MinVal = Single.MaxValue;
                Single MaxVal = Single.MinValue;
                int counter = 0;

                for (Int32 i = 0; i < NbrCols; i++)
                {
                    for (Int32 j = 0; j < NbrRows; j++)
                    {
                        Rectangle DetRect = new Rectangle(i, j, DetWidth, DetWidth);
                        Avg = GetBlockAvg(ImgArr, DetRect);
                        if (Avg > 0)
                        {
                            MinVal = Math.Min(MinVal, Avg);
                            MaxVal = Math.Max(MaxVal, Avg);
                            total += Avg;
                            counter++;
                        }
                    }
                }
                if (counter > 0)
                    total /= counter;
                // One sub-range per processor over columns 0..NbrCols-1. Example: 100 columns on 8
                // processors give seven ranges of 12 columns and a last range, [84,99], of 16.
                Range range = new Range(0, NbrCols - 1);
				object pLock = new object();

                var outerTotal = 0.0;
                var outerCount = 0;
                var outerMin = Single.MaxValue;
                var outerMax = Single.MinValue;

                // localInit seeds each worker with (0, 0, MaxValue, MinValue) so min and max start
                // neutral. The body returns a new tuple because Tuple items are read-only.
                // localFinally merges under the lock because several workers can finish at the
                // same time.
                Parallel.ForEach<Range, Tuple<double, int, float, float>>(range.CreateSubRanges(Environment.ProcessorCount),
                    () => new Tuple<double, int, float, float>(0, 0, Single.MaxValue, Single.MinValue),
                    (looprange, state, i, tup) =>
                    {
                        Single AvgLocal = 0;
                        var localTotal = tup.Item1;
                        var localCount = tup.Item2;
                        var localMin = tup.Item3;
                        var localMax = tup.Item4;

                        // Each partition owns whole columns, j from its inclusive range, and every
                        // row k, so no position is visited twice in this pass.
                        for (Int32 j = looprange.Start; j <= looprange.End; j++)
                        {
                            for (Int32 k = 0; k < NbrRows; k++)
                            {
                                Rectangle DetRect = new Rectangle(j, k, DetWidth, DetWidth);
                                AvgLocal = GetBlockAvg(ImgArr, DetRect);
                                // Only positive averages count; zero or negative ones affect
                                // neither the mean nor the min and max.
                                if (AvgLocal > 0)
                                {
                                    localMin = Math.Min(localMin, AvgLocal);
                                    localMax = Math.Max(localMax, AvgLocal);
                                    localTotal += AvgLocal;
                                    localCount++;
                                }
                            }
                        }
                        return new Tuple<double, int, float, float>(localTotal, localCount, localMin, localMax);
                    },
                    tup =>
                    {
                        lock (pLock)
                        {
                            outerTotal += tup.Item1;
                            outerCount += tup.Item2;
                            outerMin = Math.Min(tup.Item3, outerMin);
                            outerMax = Math.Max(tup.Item4, outerMax);
                        }
                    });

                // No positive average anywhere: outerMin and outerMax still hold their seed
                // values, so zeros are returned instead.
                if (outerCount == 0)
                {
                    MinValue = 0;
                    MaxValue = 0;
                    return 0;
                }

                MinValue = outerMin;
                MaxValue = outerMax;
                return (Single)(outerTotal / outerCount);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Short-image version of the parallel pass. Min and max come back as Int16, while the mean
        /// stays a float.
        /// </summary>
        public static Single GetAvgValueWithDetector(short[,] ImgArr, Int32 DetWidth, out Int16 MinValue, out Int16 MaxValue)
        {

            try
            {
                Int32 NbrCols = ImgArr.GetUpperBound(0) + 1;
                int NbrRows = ImgArr.GetUpperBound(1) + 1;
                
                Range range = new Range(0, NbrCols - 1);
                object pLock = new object();

                var outerTotal = 0.0;
                var outerCount = 0;
                short outerMin = Int16.MaxValue;
                short outerMax = Int16.MinValue;

                Parallel.ForEach<Range, Tuple<double, int, short, short>>(range.CreateSubRanges(Environment.ProcessorCount),
                    () => new Tuple<double, int, short, short>(0, 0, Int16.MaxValue, Int16.MinValue),
                    (looprange, state, i, tup) =>
                    {
                        Single AvgLocal = 0;
                        var localTotal = tup.Item1;
                        var localCount = tup.Item2;
                        var localMin = tup.Item3;
                        var localMax = tup.Item4;

                        for (Int32 j = looprange.Start; j <= looprange.End; j++)
                        {
                            for (Int32 k = 0; k < NbrRows; k++)
                            {
                                Rectangle DetRect = new Rectangle(j, k, DetWidth, DetWidth);
                                AvgLocal = GetBlockAvg(ImgArr, DetRect);
                                if (AvgLocal > 0)
                                {
                                    // Math.Min and Math.Max compare in float here, and the cast
                                    // back to Int16 truncates toward zero, so an average of 12.7
                                    // is kept as 12 in both min and max.
                                    localMin = (Int16)Math.Min(localMin, AvgLocal);
                                    localMax = (Int16)Math.Max(localMax, AvgLocal);
                                    localTotal += AvgLocal;
                                    localCount++;
                                }
                            }
                        }
                        return new Tuple<double, int, short, short>(localTotal, localCount, localMin, localMax);
                    },
                    tup =>
                    {
                        lock (pLock)
                        {
                            outerTotal += tup.Item1;
                            outerCount += tup.Item2;
                            outerMin = Math.Min(tup.Item3, outerMin);
                            outerMax = Math.Max(tup.Item4, outerMax);
                        }
                    });

                if (outerCount == 0)
                {
                    MinValue = 0;
                    MaxValue = 0;
                    return 0;
                }

                MinValue = outerMin;
                MaxValue = outerMax;
                return (Single)(outerTotal / outerCount);
                
            }
            catch
            {
                throw;
            }

        }

        #endregion

        #region "CreateBitmap"

        /// <summary>
        /// Renders three tristimulus planes, indexed [col, row], as a 24bpp bitmap. All planes are
        /// scaled by 1/OutMax, where OutMax is the largest, over the three planes, of 3 times
        /// CalcStdDev's return value plus its out value. Optional gamma scales X, Y and Z by
        /// Y^gamma/Y. The matrix from sRGBMatrix maps them to RGB, method 0 adds the sRGB transfer
        /// curve, and RGBFactor and 0..255 clamping give the bytes. When requested, the scaled Y
        /// also fills GrayLevelArray.
        /// </summary>
        public static Bitmap CreateBitmapTrueColor(short[,] TrisX, short[,] TrisY, short[,] TrisZ, Single TriScaleFactor, Int16 TransformMethod, Int16 CoordinateSystem, Int32 mCenterRow, Int32 mCenterCol, Single[] RGBFactor, Boolean WhiteBackground, Single GammaFactor, Boolean BuildGrayLevelArray, ref byte[,] GrayLevelArray)
        {
            // Width comes from TrisY's first dimension and height from its second. TrisX, TrisZ
            // and, when built, GrayLevelArray must be at least that size.
            Bitmap Img = new Bitmap(TrisY.GetUpperBound(0) + 1, TrisY.GetUpperBound(1) + 1, PixelFormat.Format24bppRgb);
            Rectangle rect = new Rectangle(0, 0, Img.Width, Img.Height);
            Single xx, yy, zz;
            Double[] RGBValue = new Double[3];
            Byte[] Result = new Byte[3];
            Single factor;
            // The bitmap stays locked while the managed buffer RGBValues is filled; it is copied
            // back in one Marshal.Copy just before UnlockBits.
            BitmapData bmpData = Img.LockBits(rect, ImageLockMode.ReadWrite, Img.PixelFormat);
            int i = 0;
            IntPtr ptr = bmpData.Scan0;
            int numBytes = bmpData.Stride * Img.Height;
            byte[] RGBValues = new byte[numBytes];
            // PixelSkip is the padding after each row's Width*3 data bytes. GDI+ rounds the stride
            // up to a multiple of 4, so width 5 gives 15 data bytes, stride 16 and PixelSkip 1.
            int PixelSkip = bmpData.Stride - (Img.Width * 3);
            Single Stddev, Average, OutMax, Constant;
            double[,] ColorTransform = sRGBMatrix(TransformMethod);
            i = 0;
            Constant = 3;
            Average = Constant * CalcStdDev(TrisX, out Stddev);
            Average += Stddev;
            OutMax = Average;
            Average = Constant * CalcStdDev(TrisY, out Stddev);
            Average += Stddev;
            OutMax = Math.Max(OutMax, Average);
            Average = Constant * CalcStdDev(TrisZ, out Stddev);
            Average += Stddev;
            OutMax = Math.Max(OutMax, Average);
            factor = 1 / OutMax;
            for (int j = 0; j <= TrisY.GetUpperBound(1); j++)
            {
                for (int k = 0; k <= TrisY.GetUpperBound(0); k++)
                {
                    xx = TrisX[k, j] * factor;
                    yy = TrisY[k, j] * factor;
                    zz = TrisZ[k, j] * factor;
                    // Gamma acts through luminance only: multiplying all three components by Y^g/Y
                    // sets Y to Y^g and keeps the X:Y:Z ratios. Example g = 0.5, Y = 0.25: val =
                    // 0.5/0.25 = 2, so Y becomes 0.5 and X and Z double. Gamma is skipped when it
                    // is 1 or 0, and when Y is not positive, which would divide by zero.
                    if ((GammaFactor != 1) & (GammaFactor!=0) & (yy > 0))
                    {
                        var val = (Single)Math.Pow(yy, GammaFactor) / yy;
                        xx = val * xx;
                        yy = val * yy;
                        zz = val * zz;
                    }
                    // Negative X and Z are clamped to 0 before the matrix; a negative Y instead
                    // forces all three channels to 0 below.
                    xx = Math.Max(xx, 0);
                    zz = Math.Max(zz, 0);
                    if (BuildGrayLevelArray)
                        GrayLevelArray[k, j] = (byte)(Math.Max(Math.Min(yy * 255, 255), 0));
                    for (int l = 0; l <= 2; l++)
                    {
                        if (yy < 0)
                            RGBValue[l] = 0;
                        else
                            RGBValue[l] = ColorTransform[l, 0] * xx + ColorTransform[l, 1] * yy + ColorTransform[l, 2] * zz;

                        // Method 0 applies the sRGB companding curve: 12.92*v at or below
                        // 0.0031308, otherwise 1.055*v^0.4166 - 0.055, where 0.4166 stands in for
                        // 1/2.4. Example v = 0.5: 0.5^0.4166 is about 0.749 and the result about
                        // 0.735, roughly 187 after times 255, before RGBFactor.
                        if (TransformMethod == 0)
                        {
                            if (RGBValue[l] <= 0.0031308)
                                RGBValue[l] = 12.92 * RGBValue[l];
                            else
                                RGBValue[l] = 1.055 * Math.Pow(RGBValue[l], 0.4166) - 0.055;
                            // A negative matrix output stays negative through the linear segment
                            // and is clamped to 0 here; the byte cast then truncates, so 187.5
                            // becomes 187.
                            RGBValue[l] = Math.Max(255*RGBValue[l]*RGBFactor[l], 0);
                            Result[l] = ((Byte)(Math.Min(RGBValue[l], 255)));
                        }
                        else
                        {
                            // Other methods skip companding and scale the matrix output straight
                            // to 0..255.
                            RGBValue[l] = Math.Max(255 * RGBValue[l] * RGBFactor[l], 0);
                            Result[l] = ((Byte)(Math.Min(RGBValue[l], 255)));
                            
                        }
                    }

                    // Pure black pixels are repainted LightSteelBlue as background. When
                    // CoordinateSystem is not 0, black pixels within radius mCenterCol of
                    // (mCenterCol, mCenterRow) stay black, and only those outside that circle are
                    // repainted.
                    if (WhiteBackground)
                    {
                        // The three bytes are summed as ints, so only an all-zero triple matches.
                        if ((Result[0] + Result[1] + Result[2]) == 0)
                        {
                            if (CoordinateSystem == 0)
                            {
                                Result[0] = System.Drawing.Color.LightSteelBlue.R;
                                Result[1] = System.Drawing.Color.LightSteelBlue.G;
                                Result[2] = System.Drawing.Color.LightSteelBlue.B;
                            }
                            else
                            {

                                if ((Math.Pow((k - mCenterCol), 2) + Math.Pow(j - mCenterRow, 2)) < mCenterCol * mCenterCol)
                                {
                                    Result[0] = 0;
                                    Result[1] = 0;
                                    Result[2] = 0;
                                }
                                else
                                {
                                    Result[0] = System.Drawing.Color.LightSteelBlue.R;
                                    Result[1] = System.Drawing.Color.LightSteelBlue.G;
                                    Result[2] = System.Drawing.Color.LightSteelBlue.B;
                                }
                            }
                        }
                    }
                    // Bytes are written as B, G, R, the memory order of Format24bppRgb, by walking
                    // Result from index 2 down to 0.
                    for (int l = 2; l >= 0; l--)
                    {
                        RGBValues[i] = Result[l];
                        i++;
                    }
                }
                // Skips the stride padding so the next image row starts at the next scan line.
                i += PixelSkip;
            }
            Marshal.Copy(RGBValues, 0, ptr, numBytes);
            Img.UnlockBits(bmpData);
            return Img;
        }

        /// <summary>
        /// Returns a 3x3 matrix chosen by TransformMethod and applied to (X, Y, Z) in
        /// CreateBitmapTrueColor. Case 0 holds the XYZ-to-linear-sRGB coefficients that are used
        /// with the sRGB curve there. Case 2 is the identity, passing X, Y and Z through as R, G
        /// and B. Any other value leaves the matrix all zero, so every pixel maps to 0 before the
        /// background step.
        /// </summary>
        public static double[,] sRGBMatrix(Int16 TransformMethod)
        {
            double[,] Squar = new double[3, 3];
            switch (TransformMethod)
            {
                case 0:
                    Squar[0, 0] = 3.2406;
                    Squar[0, 1] = -1.5372;
                    Squar[0, 2] = -0.4986;
                    Squar[1, 0] = -0.9689;
                    Squar[1, 1] = 1.8758;
                    Squar[1, 2] = 0.0415;
                    Squar[2, 0] = 0.0557;
                    Squar[2, 1] = -0.204;
                    Squar[2, 2] = 1.057;
                    break;
                case 1:
                    Squar[0, 0] = 3.1336;
                    Squar[0, 1] = -1.6168;
                    Squar[0, 2] = -0.4907;
                    Squar[1, 0] = -0.9787;
                    Squar[1, 1] = 1.9161;
                    Squar[1, 2] = 0.03351;
                    Squar[2, 0] = 0.07208;
                    Squar[2, 1] = -0.2291;
                    Squar[2, 2] = 1.4054;
                    break;
                case 2:
                    //Unity
                    Squar[0, 0] = 1;
                    Squar[0, 1] = 0;
                    Squar[0, 2] = 0;
                    Squar[1, 0] = 0;
                    Squar[1, 1] = 1;
                    Squar[1, 2] = 0;
                    Squar[2, 0] = 0;
                    Squar[2, 1] = 0;
                    Squar[2, 2] = 1;
                    break;
            }

            return Squar;
        }

        /// <summary>
        /// Inverse sRGB transfer: turns a companded value in 0..1 back into linear light. It uses
        /// k/12.92 at or below 0.04045 and ((k+0.055)/1.055)^2.4 above. Example: k = 0.5 gives
        /// (0.555/1.055)^2.4, about 0.214.
        /// </summary>
        private static double sRGB(double k)
        {
            if (k > 0.04045)
                return (Math.Pow((k + 0.055) / 1.055, 2.4));
            else
                return k / 12.92;
        }

        /// <summary>
        /// Maps a float image from [LocalMinValue, LocalMaxValue] onto 0..255, linearly or with
        /// gamma, and writes it into a 24bpp bitmap as gray or through FalseColorTable. Values at
        /// or below the minimum become 0, and values above the maximum saturate at 255. Example
        /// with min 10 and max 110: the value 60 gives 50 * 2.55 = 127.5, stored as 127.
        /// </summary>
        public static Bitmap CreateBitmap(Single Gamma, Single LocalMinValue, Single LocalMaxValue, Single[,] Values, Boolean WhiteBackground, Boolean FalseColor, Color[] FalseColorTable)
        {
            int NbrCols = Values.GetUpperBound(0) + 1;
            int NbrRows = Values.GetUpperBound(1) + 1;
            Bitmap Img = new Bitmap(NbrCols, NbrRows, PixelFormat.Format24bppRgb);
            Rectangle rect = new Rectangle(0, 0, Img.Width, Img.Height);
            BitmapData bmpData = Img.LockBits(rect, ImageLockMode.ReadWrite, Img.PixelFormat);
            IntPtr ptr = bmpData.Scan0;
            int numBytes = bmpData.Stride * Img.Height;
            byte[] RGBValues = new byte[numBytes];
            int PixelSkip = bmpData.Stride - (Img.Width * 3);
            int i;
            Single RGBValue;
            Byte Result;
            // factor is 255 divided by the display range; it is precomputed once for the linear
            // path.
            Single factor = 255 / (LocalMaxValue - LocalMinValue);
            i = 0;
            for (int y = 0; y <= NbrRows - 1; y++)
            {
                for (int x = 0; x <= NbrCols - 1; x++)
                {
                    // The gamma path runs only when Gamma is not 1 and LocalMinValue is not
                    // negative; otherwise the linear factor is used. Example: gamma 0.5 on a
                    // normalised 0.25 gives 255 * 0.5 = 127.5.
                    if ((Gamma != 1) & (LocalMinValue >= 0))
                        RGBValue = 255 * (Single)Math.Pow((Math.Max(0, Values[x, y] - LocalMinValue) / (LocalMaxValue - LocalMinValue)), Gamma);
                    else
                        RGBValue = (Single)(Math.Max(0, Values[x, y] - LocalMinValue) * factor);
                    // Math.Max(0, ...) above keeps the value from going negative, so only the
                    // upper end needs clamping before the truncating byte cast.
                    Result = (Byte)Math.Min(RGBValue, 255);
                    // With WhiteBackground, a result of 0 is painted LightSteelBlue in B, G, R
                    // order. That covers every value at or below LocalMinValue and any value that
                    // scales below 1.
                    if (WhiteBackground & Result == 0)
                    {
                        RGBValues[i] = System.Drawing.Color.LightSteelBlue.B;
                        i++;
                        RGBValues[i] = System.Drawing.Color.LightSteelBlue.G;
                        i++;
                        RGBValues[i] = System.Drawing.Color.LightSteelBlue.R;
                        i++;
                    }
                    else
                    {
                        if (FalseColor)
                        {
                            // FalseColorTable is indexed by the 0..255 result byte, so it needs
                            // 256 entries.
                            RGBValues[i] = FalseColorTable[Result].B;
                            i++;
                            RGBValues[i] = FalseColorTable[Result].G;
                            i++;
                            RGBValues[i] = FalseColorTable[Result].R;
                            i++;
                        }
                        else
                        {
                            RGBValues[i] = Result;
                            i++;
                            RGBValues[i] = Result;
                            i++;
                            RGBValues[i] = Result;
                            i++;
                        }
                    }
                }
                i += PixelSkip;
            }
            Marshal.Copy(RGBValues, 0, ptr, numBytes);
            Img.UnlockBits(bmpData);
            return Img;
        }
        #endregion

        #region "Bitmaps"

        /// <summary>
        /// Replaces, in place, every pixel whose R, G and B exactly equal SearchColor with
        /// ReplaceColor; alpha is ignored. Locking in ReadWrite mode with Format24bppRgb gives a
        /// 3-byte-per-pixel view whose changes are written back when UnlockBits runs.
        /// </summary>
        public static void SearchAndReplaceBitmapColor(Bitmap bitmap, Color SearchColor, Color ReplaceColor)
        {

            byte srcRedByte = SearchColor.R;
            byte srcGreenByte = SearchColor.G;
            byte srcBlueByte = SearchColor.B;

            byte repRedByte = ReplaceColor.R;
            byte repGreenByte = ReplaceColor.G;
            byte repBlueByte = ReplaceColor.B;

            BitmapData bitmapData = bitmap.LockBits(
                new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadWrite,
                PixelFormat.Format24bppRgb);

            int bitmapStride = bitmapData.Stride;
            IntPtr scan0 = bitmapData.Scan0;

            unsafe
            {
                byte* p = (byte*)(void*)scan0;

                // Padding bytes at the end of each scan line, added to the pointer after every
                // row.
                int borderSkipPixels = bitmapStride - (bitmap.Width * 3);
                for (int y = 0; y < bitmap.Height; ++y)
                {
                    for (int x = 0; x < bitmap.Width; ++x)
                    {
                        // PixelFormat.Format24bppRgb means 3 bytes per pixel (1 per colour)

                        // so now we just check colour equality per pixel
                        if (*(p + 2) == srcRedByte
                            && *(p + 1) == srcGreenByte
                            && *(p + 0) == srcBlueByte)
                        {
                            // found match, so replace colour by editing the pointer address, think of +2 as like an offset / pixel index
                            *(p + 2) = repRedByte;      // defines red
                            *(p + 1) = repGreenByte;    // defines green
                            *(p + 0) = repBlueByte;     // defines blue
                        }

                        // now move to next pixel
                        p = p + 3;
                    }

                    // at the end of a line, move the pointer further
                    // to skip the padding bytes of the stride
                    p = p + borderSkipPixels;
                }
            }

            bitmap.UnlockBits(bitmapData);
        }

        /// <summary>
        /// Crops with black as the background colour.
        /// </summary>
        public static Bitmap CropBitmapBorder(Bitmap bitmap)
        {
            return CropBitmapBorder(bitmap, Color.Black);
        }

        /// <summary>
        /// Finds the bounding box of pixels that differ from BackgroundColor with four scans. The
        /// scans go down from the top, up from the bottom, right from the left edge and left from
        /// the right edge, each stopping at the first non-background pixel. A cropped clone is
        /// returned and the source bitmap's pixels are not modified. If every pixel is background,
        /// the default limits keep the full image.
        /// </summary>
        public static Bitmap CropBitmapBorder(Bitmap bitmap, Color BackgroundColor)
        {
            BitmapData bitmapData = bitmap.LockBits(
                    new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                    ImageLockMode.ReadWrite,
                    PixelFormat.Format24bppRgb);

            int bitmapStride = bitmapData.Stride;
            IntPtr scan0 = bitmapData.Scan0;

            int PixelLeft = 0;
            int PixelRight = bitmap.Width - 1;
            int PixelTop = 0;
            int PixelBottom = bitmap.Height - 1;
            byte BackgroundRedByte = BackgroundColor.R;
            byte BackgroundGreenByte = BackgroundColor.G;
            byte BackgroundBlueByte = BackgroundColor.B;
            int borderSkipPixels = bitmapStride - (bitmap.Width * 3);
            unsafe
            {
                // The top scan walks rows in memory order, so the pointer is advanced across each
                // row and then past its padding.
                byte* p = (byte*)(void*)scan0;
                bool FoundPixel = false;
                for (int y = 0; y < bitmap.Height; ++y)
                {
                    for (int x = 0; x < bitmap.Width; ++x)
                    {
                        if (!(*(p + 2) == BackgroundRedByte
                            && *(p + 1) == BackgroundGreenByte
                            && *(p + 0) == BackgroundBlueByte))
                        {
                            PixelTop = y;
                            FoundPixel = true;
                            break;
                        }

                        p = p + 3;
                    }
                    if (FoundPixel) break;
                    p = p + borderSkipPixels;

                }
                FoundPixel = false;
                for (int y = bitmap.Height - 1; y >= 0; --y)
                {
                    // Width*3 plus the padding equals the stride, so this points at the start of
                    // row y.
                    p = (byte*)(void*)scan0 + ((bitmap.Width * 3) + borderSkipPixels) * y;
                    for (int x = 0; x < bitmap.Width; ++x)
                    {
                        if (!(*(p + 2) == BackgroundRedByte
                            && *(p + 1) == BackgroundGreenByte
                            && *(p + 0) == BackgroundBlueByte))
                        {
                            PixelBottom = y;
                            FoundPixel = true;
                            break;
                        }
                        p = p + 3;
                    }
                    if (FoundPixel) break;
                }
                FoundPixel = false;
                for (int x = 0; x < bitmap.Width; ++x)
                {
                    // Column scans start at byte 3*x of the first row and step down one stride per
                    // row.
                    p = (byte*)(void*)scan0 + x * 3;
                    for (int y = 0; y < bitmap.Height; ++y)
                    {
                        if (!(*(p + 2) == BackgroundRedByte
                            && *(p + 1) == BackgroundGreenByte
                            && *(p + 0) == BackgroundBlueByte))
                        {
                            PixelLeft = x;
                            FoundPixel = true;
                            break;
                        }
                        p = p + (bitmap.Width * 3) + borderSkipPixels;
                    }
                    if (FoundPixel) break;
                }
                FoundPixel = false;
                for (int x = bitmap.Width - 1; x >= 0; --x)
                {
                    p = (byte*)(void*)scan0 + x * 3;
                    for (int y = 0; y < bitmap.Height; ++y)
                    {
                        if (!(*(p + 2) == BackgroundRedByte
                            && *(p + 1) == BackgroundGreenByte
                            && *(p + 0) == BackgroundBlueByte))
                        {
                            PixelRight = x;
                            FoundPixel = true;
                            break;
                        }
                        p = p + (bitmap.Width * 3) + borderSkipPixels;
                    }
                    if (FoundPixel) break;
                }
            }
            // The lock is released before Clone reads the bitmap.
            bitmap.UnlockBits(bitmapData);
            // The limits are inclusive indices, hence the +1: Left 3 and Right 7 give width 5.
            Rectangle rect = new Rectangle(PixelLeft, PixelTop, PixelRight - PixelLeft + 1, PixelBottom - PixelTop + 1);
            Bitmap croppedBitmap = bitmap.Clone(rect, bitmap.PixelFormat);
            return croppedBitmap;
        }

        /// <summary>
        /// Copies every non-black pixel of Overlay onto bitmap at the same position; bitmap pixels
        /// under black overlay pixels are left alone, so pure black acts as transparent. The loops
        /// use bitmap's width and height for both images, so the rows line up only when Overlay has
        /// the same width and at least the same height.
        /// </summary>
        public static void OverlayBitmap(Bitmap bitmap,Bitmap Overlay)
        {

            BitmapData bitmapData = bitmap.LockBits(
                new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadWrite,
                PixelFormat.Format24bppRgb);

            BitmapData overlayData = Overlay.LockBits(
                new Rectangle(0, 0, Overlay.Width, Overlay.Height),
                ImageLockMode.ReadOnly,
                PixelFormat.Format24bppRgb);

            int bitmapStride = bitmapData.Stride;
            IntPtr scan0 = bitmapData.Scan0;

            int overlayStride = overlayData.Stride;
            IntPtr Overlay0 = overlayData.Scan0;
            

            unsafe
            {
                byte* p = (byte*)(void*)scan0;
                byte* o = (byte*)(void*)Overlay0;
                int borderSkipPixels = bitmapStride - (bitmap.Width * 3);
                // The overlay padding is worked out from bitmap's width, so it matches Overlay's
                // rows only when the two widths are equal.
                int overlayBorderSkipPixels = overlayStride - (bitmap.Width * 3);
                for (int y = 0; y < bitmap.Height; ++y)
                {
                    for (int x = 0; x < bitmap.Width; ++x)
                    {
                        if (!( *(o + 2) == 0
                            && *(o + 1) == 0
                            && *(o + 0) == 0))
                        {
                            // overlay pixel is not black, so copy its colour, think of +2 as like an offset / pixel index
                            *(p + 2) = *(o + 2);      // defines red
                            *(p + 1) = *(o + 1);    // defines green
                            *(p + 0) = *(o + 0);     // defines blue
                        }

                        // now move to next pixel
                        p = p +  3;
                        o = o + 3;
                    }

                    // at the end of a line, move the pointer further
                    // to skip the padding bytes of the stride
                    p = p + borderSkipPixels;
                    o = o + overlayBorderSkipPixels;
                }
            }

            // Unlocking bitmap writes the edited pixels back; Overlay was locked read-only and is
            // simply released.
            bitmap.UnlockBits(bitmapData);
            Overlay.UnlockBits(overlayData);
        }
        
        #endregion
    }

}
