/*
 * Turns a float image into a 0/1 spot mask, groups the set pixels into spots, and arranges the
 * spots into a grid whose cells link to their neighbours. BuildMask places a threshold between the
 * image's low and high values and marks the pixels that pass it. GlobMask merges 8-connected set
 * pixels into spots and keeps only spots whose pixel count lies within three interquartile ranges
 * of the quartiles. CreateGlobGrid builds a top row from the spot nearest the origin, then fills
 * each later row with the nearest unused spot below each item. Its helpers pass data through each
 * item's Distance and Angle fields: getClosest writes Distance and smallestAngle reads it, so they
 * must run in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing;

namespace ZalmeLix.Utility
{
    public class Glob
    {
        public static byte[,] BuildMask(float[,] image, double threshold, bool bright)
        {
            // The first array dimension is used as width and the second as height, and the mask is
            // allocated with the same shape.
            int arrayWidth = image.GetUpperBound(0) + 1;
            int arrayHeight = image.GetUpperBound(1) + 1;

            byte[,] lMask = new byte[arrayWidth, arrayHeight];

            float minVal, maxVal;
            float thresholdReal;
            int border = 10;

            // The threshold scale runs from the image minimum up to the maximum that
            // UnSafe.GetMaxValueIgnoringTop reports with a border of 10.
            minVal = UnSafe.GetMinValue(image);
            maxVal = UnSafe.GetMaxValueIgnoringTop(border, image);

            // The threshold fraction is measured up from the minimum for bright spots and down
            // from the maximum for dark ones; e.g. min 10, max 110, threshold 0.3 gives 40 when
            // bright and 80 when dark.
            if (bright)
                thresholdReal = (float)(minVal + (maxVal - minVal) * threshold);
            else
                thresholdReal = (float)(maxVal - (maxVal - minVal) * threshold);

            if (bright)
                for (int i = 0; i <= lMask.GetUpperBound(0); i++)
                    for (int j = 0; j <= lMask.GetUpperBound(1); j++)
                        if (image[i, j] >= thresholdReal)
                            lMask[i, j] = 1;
                        else
                            lMask[i, j] = 0;
            else
                for (int i = 0; i <= lMask.GetUpperBound(0); i++)
                    for (int j = 0; j <= lMask.GetUpperBound(1); j++)
                        if (image[i, j] <= thresholdReal)
                            lMask[i, j] = 1;
                        else
                            lMask[i, j] = 0;


            // Each cell is 1 where the pixel passed the test and 0 elsewhere, which is the form
            // GlobMask expects.
            return lMask;
        }

        /// <summary>
        /// NumCols and NumRows serve as the x and y of the far image corners, and GlobGrid is
        /// indexed [column, row]; returns false and leaves GlobGrid null when the corners coincide
        /// or any step throws, including when globList is empty.
        /// </summary>
        public static bool CreateGlobGrid(List<GlobItem> globList, out GlobItem[,] GlobGrid, int NumCols, int NumRows)
        {
            GlobGrid = null;
            try
            {
                // samples is the pool of items not yet placed in the grid; placed items are
                // removed so that later nearest-neighbour searches skip them.
                List<GlobItem> samples = new List<GlobItem>();

                int originIndex = 0;
                int diagXIndex = 0;
                int diagYIndex = 0;
                int diagAllIndex = 0;

                // calc initial minimum distances to any corner of screen
                double originDist = Math.Sqrt(Math.Pow(globList[0].Center.X, 2.0) + Math.Pow(globList[0].Center.Y, 2.0));
                double bottomLeftDist = Math.Sqrt(Math.Pow(globList[0].Center.X, 2.0) + Math.Pow(globList[0].Center.Y - NumRows, 2.0));
                double topRightDist = Math.Sqrt(Math.Pow(globList[0].Center.X - NumCols, 2.0) + Math.Pow(globList[0].Center.Y, 2.0));
                double bottomRightDist = Math.Sqrt(Math.Pow(globList[0].Center.X - NumCols, 2.0) + Math.Pow(globList[0].Center.Y - NumRows, 2.0));
                double dist;

                globList[0].index = 0;
                samples.Add(globList[0]);
                //finding the indices of the items closest to each corner
                for (int i = 1; i < globList.Count; i++)
                {
                    //distance to tl corner
                    dist = Math.Sqrt(Math.Pow(globList[i].Center.X, 2.0) + Math.Pow(globList[i].Center.Y, 2.0));
                    if (dist < originDist)
                    {
                        originIndex = i;
                        originDist = dist;
                    }

                    //distance to bl corner
                    dist = Math.Sqrt(Math.Pow(globList[i].Center.X, 2.0) + Math.Pow(globList[i].Center.Y - NumRows, 2.0));
                    if (dist < bottomLeftDist)
                    {
                        diagYIndex = i;
                        bottomLeftDist = dist;
                    }

                    //distance to tr corner
                    dist = Math.Sqrt(Math.Pow(globList[i].Center.X - NumCols, 2.0) + Math.Pow(globList[i].Center.Y, 2.0));
                    if (dist < topRightDist)
                    {
                        diagXIndex = i;
                        topRightDist = dist;
                    }

                    //distance to br corner
                    dist = Math.Sqrt(Math.Pow(globList[i].Center.X - NumCols, 2.0) + Math.Pow(globList[i].Center.Y - NumRows, 2.0));
                    if (dist < bottomRightDist)
                    {
                        diagAllIndex = i;
                        bottomRightDist = dist;
                    }

                    // Each index is set to the item's list position, so the later index
                    // comparisons against the corner indices identify items.
                    globList[i].index = i;
                    samples.Add(globList[i]);
                }


                // If the same item is nearest both to the origin and to another corner, there is
                // no distinct row end or column end to walk toward.
                if (originIndex == diagYIndex || originIndex == diagXIndex)
                { // hmm something is really wrong!!!!
                    return false;
                }

                List<List<GlobItem>> globRows = new List<List<GlobItem>>();
                GlobItem topRightEdge, firstPart;
                List<GlobItem> tempGlob;
                bool lastRow = false;
                // Each pass appends one row; the loop stops once a new row starts with the item
                // nearest the (0, NumRows) corner, so a grid that never reaches it fails when the
                // pool runs dry and the catch returns false.
                while (!lastRow)
                {
                    globRows.Add(new List<GlobItem>());
                    if (globRows.Count == 1)
                    {
                        topRightEdge = globList[diagXIndex];
                        firstPart = globList[originIndex];
                        do
                        {
                            // After the first pass this moves onto the right neighbour chosen in
                            // the previous pass.
                            if (firstPart.GlobRight != null)
                                firstPart = firstPart.GlobRight;
                            // The current item leaves the pool first so that getClosest does not
                            // return it at distance zero.
                            samples.Remove(firstPart);
                            // Two nearest items are fetched, one to become the right neighbour and
                            // one the item below; at the row's end only the item below is needed.
                            tempGlob = getClosest(firstPart, samples, (firstPart.index == topRightEdge.index) ? 1 : 2);

                            samples.Remove(tempGlob[0]);
                            if (firstPart.index != topRightEdge.index)
                            {
                                samples.Remove(tempGlob[1]);
                                // The candidate lying most nearly in the direction of the
                                // top-right item becomes the right neighbour; smallestAngle
                                // removes it from tempGlob, leaving the other candidate at
                                // tempGlob[0] for GlobBelow.
                                firstPart.GlobRight = smallestAngle(firstPart, topRightEdge, ref tempGlob);
                                firstPart.GlobRight.GlobLeft = firstPart;
                            }

                            firstPart.GlobBelow = tempGlob[0];
                            firstPart.GlobBelow.GlobAbove = firstPart;
                            globRows[globRows.Count - 1].Add(firstPart);
                        } while (firstPart.index != topRightEdge.index);
                        // Row 1 is formed from the GlobBelow items gathered while walking row 0,
                        // then linked left to right.
                        globRows.Add(new List<GlobItem>());

                        for (int i = 0; i < globRows[globRows.Count - 2].Count; i++)
                        {
                            globRows[1].Add(globRows[0][i].GlobBelow);
                            if (i > 0)
                            {
                                globRows[1][i].GlobLeft = globRows[1][i - 1];
                                globRows[1][i - 1].GlobRight = globRows[1][i];
                            }
                        }
                    }
                    else
                    {
                        // Each later row takes, for every item in the row above, the nearest
                        // remaining item as its GlobBelow and links it sideways to the previous
                        // column's GlobBelow, so every row has the same length as the first.
                        for (int i = 0; i < globRows[globRows.Count - 2].Count; i++)
                        {
                            globRows[globRows.Count - 2][i].GlobBelow = getClosest(globRows[globRows.Count - 2][i], samples, 1)[0];
                            globRows[globRows.Count - 2][i].GlobBelow.GlobAbove = globRows[globRows.Count - 2][i];
                            if (i > 0)
                            {
                                globRows[globRows.Count - 2][i].GlobBelow.GlobLeft = globRows[globRows.Count - 2][i - 1].GlobBelow;
                                globRows[globRows.Count - 2][i - 1].GlobBelow.GlobRight = globRows[globRows.Count - 2][i].GlobBelow;
                            }
                            globRows[globRows.Count - 1].Add(globRows[globRows.Count - 2][i].GlobBelow);
                            // Removing the chosen item keeps two columns from claiming the same
                            // spot.
                            samples.Remove(globRows[globRows.Count - 2][i].GlobBelow);
                        }
                    }

                    if (globRows[globRows.Count - 1][0].index == diagYIndex)
                    {
                        lastRow = true;
                    }
                }

                // Copies the row lists into a [column, row] array, so GlobGrid[i, j] is column i
                // of row j.
                GlobGrid = new GlobItem[globRows[0].Count, globRows.Count];
                for (int i = 0; i < globRows[0].Count; i++)
                    for (int j = 0; j < globRows.Count; j++)
                        GlobGrid[i, j] = globRows[j][i];
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the sample whose direction from Origin makes the smallest angle with the
        /// direction toward Reference, and removes it from Samples. The angle is acos of the dot
        /// product divided by both lengths, using each sample's Distance, which getClosest set
        /// relative to the same Origin.
        /// </summary>
        private static GlobItem smallestAngle(GlobItem Origin, GlobItem Reference, ref List<GlobItem> Samples)
        {
            double refDistance = Math.Sqrt(Math.Pow(Origin.Center.X - Reference.Center.X, 2.0) + Math.Pow(Origin.Center.Y - Reference.Center.Y, 2.0));

            int minIndex = 0;
            for (int i = 0; i < Samples.Count; i++)
            {
                // The cosine is clamped to [-1, 1] so that rounding cannot push it outside the
                // domain of Math.Acos and yield NaN. For example, a sample straight toward
                // Reference gives 0 and one at right angles gives about 1.571.
                Samples[i].Angle = Math.Acos(
                            Math.Max(
                            Math.Min(((Samples[i].Center.X - Origin.Center.X) * (Reference.Center.X - Origin.Center.X) +
                                 (Samples[i].Center.Y - Origin.Center.Y) * (Reference.Center.Y - Origin.Center.Y)) /
                                 (Samples[i].Distance * refDistance), 1), -1)
                                 );

                if (i > 0)
                    if (Samples[i].Angle < Samples[minIndex].Angle)
                        minIndex = i;
            }
            GlobItem answer = Samples[minIndex];
            Samples.Remove(answer);
            return answer;
        }

        /// <summary>
        /// Computes every pool item's distance to ToMe and stores it in the item's Distance field,
        /// then returns the numberClosest nearest items in no particular order.
        /// </summary>
        private static List<GlobItem> getClosest(GlobItem ToMe, List<GlobItem> globPool, int numberClosest)
        {
            // calculate distance for all globs
            UnSafe.Range wholeRange = new UnSafe.Range(0, globPool.Count - 1);
            // Each sub-range writes only its own indices, so the parallel tasks never write the
            // same item.
            System.Threading.Tasks.Parallel.ForEach(wholeRange.CreateSubRanges(Environment.ProcessorCount), (iRange) =>
            {
                for (int i = iRange.Start; i <= iRange.End; i++)
                {
                    globPool[i].Distance = Math.Sqrt(Math.Pow(globPool[i].Center.X - ToMe.Center.X, 2.0) + Math.Pow(globPool[i].Center.Y - ToMe.Center.Y, 2.0));
                }
            }
            );

            // When the pool holds no more items than requested, a copy of the whole pool is
            // returned, so that removing the chosen items from the pool leaves the answer whole.
            if (numberClosest >= globPool.Count)
                return new List<GlobItem>(globPool);

            List<GlobItem> answer = new List<GlobItem>();
            int maxIndex = 0;
            double maxDistance = -1;
            // The first numberClosest items seed the answer, and maxIndex tracks the farthest of
            // them as the slot to replace.
            for (int i = 0; i < numberClosest; i++)
            {
                answer.Add(globPool[i]);
                if (answer[i].Distance > maxDistance)
                {
                    maxDistance = answer[i].Distance;
                    maxIndex = i;
                }
            }

            for (int i = numberClosest; i < globPool.Count; i++)
            {
                // A closer item replaces the current farthest, and the farthest is found again; a
                // reset to 0 is enough because distances are never negative. E.g. with
                // numberClosest 2 and distances 5, 9, 3, the 9 is replaced by 3, giving {5, 3}.
                if (globPool[i].Distance < maxDistance)
                {
                    answer[maxIndex] = globPool[i];
                    maxDistance = 0;

                    for (int j = 0; j < answer.Count; j++)
                    {
                        if (answer[j].Distance > maxDistance)
                        {
                            maxDistance = answer[j].Distance;
                            maxIndex = j;
                        }
                    }
                }
            }
            return answer;
        }

        /// <summary>
        /// Every set pixel starts as its own one-pixel spot, and offLocs maps each pixel to the
        /// spot that currently holds it, or -1 for unset pixels.
        /// </summary>
        public static List<GlobItem> GlobMask(byte[,] mask)
        {
            //Identify the clusters... this is really dumb, but we should be positioned to make it work

            //Initialize the cell index for the offset image 
            int[,] offLocs = new int[mask.GetUpperBound(0) + 1, mask.GetUpperBound(1) + 1];
            UnSafe.InitializeImage(offLocs, -1);

            List<GlobItemPrimordial> offGlobList = new List<GlobItemPrimordial>();

            int i, j, k;
            int globIndex = 0;

            for (i = 0; i <= mask.GetUpperBound(0); i++)
                for (j = 0; j <= mask.GetUpperBound(1); j++)
                    if (mask[i, j] == 1)
                    {
                        offGlobList.Add(new GlobItemPrimordial(new Point(i, j)));
                        // The stored value equals the new spot's position in offGlobList, which
                        // the merge loop uses to look spots up.
                        offLocs[i, j] = globIndex;
                        globIndex++;
                    }

            //Walk through the list, update the offset list and locations array
            globIndex = 0;

            globIndex = 0;

            int rj, neighborIndex;
            // Merging acts as a flood fill: the j loop re-reads locations.Count, so pixels
            // appended from a merged neighbour are themselves scanned for neighbours in their 3x3
            // windows.
            for (globIndex = 0; globIndex < offGlobList.Count; globIndex++)
                for (j = 0; j < offGlobList[globIndex].locations.Count; j++)
                    for (i = Math.Max(offGlobList[globIndex].locations[j].X - 1, 0); i <= Math.Min(offGlobList[globIndex].locations[j].X + 1, offLocs.GetUpperBound(0)); i++)
                        for (k = Math.Max(offGlobList[globIndex].locations[j].Y - 1, 0); k <= Math.Min(offGlobList[globIndex].locations[j].Y + 1, offLocs.GetUpperBound(1)); k++)
                            if (offLocs[i, k] >= 0 && offLocs[i, k] != globIndex)
                            {
                                neighborIndex = offLocs[i, k];
                                for (rj = 0; rj < offGlobList[neighborIndex].locations.Count; rj++)
                                {
                                    offGlobList[globIndex].locations.Add(offGlobList[neighborIndex].locations[rj]);
                                    offLocs[offGlobList[neighborIndex].locations[rj].X, offGlobList[neighborIndex].locations[rj].Y] = globIndex;
                                }
                                // The absorbed spot is emptied rather than removed so that list
                                // positions and the indices in offLocs stay valid during the loop.
                                offGlobList[neighborIndex].locations.Clear();
                            }

            globIndex = 0;
            int maxAreaSeen = 0;

            // Emptied spots are dropped here, and the largest remaining pixel count sizes the
            // histogram.
            while (globIndex < offGlobList.Count)
            {
                if (offGlobList[globIndex].locations.Count == 0)
                    offGlobList.RemoveAt(globIndex);
                else
                {
                    maxAreaSeen = Math.Max(offGlobList[globIndex].locations.Count, maxAreaSeen);
                    globIndex++;
                }
            }

            // areaCounts[n] is how many spots have exactly n pixels.
            int[] areaCounts = new int[maxAreaSeen + 1];

            for (j = 0; j < offGlobList.Count; j++)
                areaCounts[offGlobList[j].locations.Count]++;

            int median = 0, quart25 = 0, quart75 = 0;
            int quarterNum = offGlobList.Count / 4, halfNum = offGlobList.Count / 2, threeQuartNum = quarterNum + halfNum;
            int sum = 0;

            // Quartiles are read off the running count; each target is set to Int32.MaxValue once
            // it is hit so it is recorded only once. E.g. 8 spots give targets 2, 4 and 6. With no
            // spots all three are 0 and the result is empty.
            for (i = 0; i <= areaCounts.GetUpperBound(0); i++)
            {
                sum += areaCounts[i];
                if (sum >= quarterNum)
                {
                    quart25 = i; quarterNum = Int32.MaxValue;
                }

                if (sum >= halfNum)
                {
                    median = i; halfNum = Int32.MaxValue;
                }

                if (sum >= threeQuartNum)
                {
                    quart75 = i; threeQuartNum = Int32.MaxValue;
                }
            }

            // my Favorite new statistic!!!
            int outlierMin = quart25 - (quart75 - quart25) * 3;
            // Spots are kept when their area lies within three interquartile ranges of the
            // quartiles; e.g. quartiles 20 and 30 keep areas from -10 to 60.
            int outlierMax = quart75 + (quart75 - quart25) * 3;

            List<GlobItem> lReturn = new List<GlobItem>();

            for (i = 0; i < offGlobList.Count; i++)
            {
                if (offGlobList[i].locations.Count >= outlierMin && offGlobList[i].locations.Count <= outlierMax)
                    lReturn.Add(new GlobItem(offGlobList[i].locations));
            }
            return lReturn;
        }
    }

    /// <summary>
    /// Holds one growing spot's pixel coordinates during GlobMask; a spot whose pixels were merged
    /// into another is left with an empty list.
    /// </summary>
    class GlobItemPrimordial
    {
        List<Point> _locations;
        public List<Point> locations
        {
            get
            {
                return _locations;
            }
            set
            {
                _locations = value;
            }
        }

        public GlobItemPrimordial(Point initialLocation)
        {
            locations = new List<Point>();
            locations.Add(initialLocation);
        }
    }

    /// <summary>
    /// One spot found by GlobMask: its centre, the scratch values that CreateGlobGrid's helpers
    /// pass to one another, and its neighbours in the grid.
    /// </summary>
    public class GlobItem
    {
        /// <summary>
        /// Mean of the spot's pixel locations
        /// </summary>
        public PointF Center;
        public double Distance;
        public double Angle;
        public int index;
        public GlobItem GlobLeft, GlobRight, GlobAbove, GlobBelow;

        public GlobItem(List<Point> locations)
        {
            Center = new PointF((float)locations.Average(p => p.X), (float)locations.Average(p => p.Y));
        }
    }
}
