/*
 * Checks the spot pipeline in Glob: where BuildMask places its threshold, how GlobMask groups mask
 * pixels into spots, and how CreateGlobGrid arranges spots into a linked grid of columns and rows.
 * A two-row case and an empty list are covered as well.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ZalmeLix.Utility;
using Xunit;

namespace ZalmeLix.Tests
{
    public class GlobTests
    {
        private static int Count(byte[,] mask)
        {
            return mask.Cast<byte>().Count(v => v == 1);
        }

        [Fact]
        public void BuildMaskPlacesTheThresholdBetweenLowAndHigh()
        {
            // background 10, a 4x4 block of 110, a hot pixel of 5000 that the maximum passes over
            float[,] image = new float[20, 20];
            for (int x = 0; x < 20; x++)
                for (int y = 0; y < 20; y++)
                    image[x, y] = (x >= 5 && x < 9 && y >= 5 && y < 9) ? 110 : 10;
            image[15, 15] = 5000;
            image[0, 0] = 45;

            // bright: 10 + 100 * 0.3 = 40, so the block, the hot pixel and the 45
            byte[,] bright = Glob.BuildMask(image, 0.3, true);
            // The 16 block pixels, the hot pixel and the 45 make 18.
            Assert.Equal(18, Count(bright));
            Assert.Equal(1, bright[5, 5]);
            Assert.Equal(0, bright[4, 5]);
            // dark: 110 - 100 * 0.3 = 80, so the background and the 45
            byte[,] dark = Glob.BuildMask(image, 0.3, false);
            // The 17 pixels left out are the block and the hot pixel.
            Assert.Equal(400 - 17, Count(dark));
            Assert.Equal(1, dark[0, 0]);
        }

        [Fact]
        public void GlobMaskMergesEightConnectedPixelsAndDropsOutliers()
        {
            // seven diagonal spots of 4 pixels, and a 5x5 blob
            byte[,] mask = new byte[40, 12];
            for (int k = 0; k < 7; k++)
                for (int t = 0; t < 4; t++)
                    mask[1 + 5 * k + t, 1 + t] = 1;
            for (int x = 1; x <= 5; x++)
                for (int y = 6; y <= 10; y++)
                    mask[x, y] = 1;

            List<GlobItem> spots = Glob.GlobMask(mask);
            // Only the seven diagonal spots come back, centred at 2.5 + 5k, and the 25-pixel blob
            // is not among them.
            Assert.Equal(Enumerable.Range(0, 7).Select(k => new PointF(2.5f + 5 * k, 2.5f)), spots.Select(s => s.Center));
        }

        [Fact]
        public void MaskSpotsAndGridGiveBackTheLattice()
        {
            // 3x3 spots centred at x = 10, 30, 50 and y = 10, 25, 40, listed as the image is scanned
            float[,] image = new float[60, 50];
            int[] xs = { 10, 30, 50 }, ys = { 10, 25, 40 };
            foreach (int cx in xs)
                foreach (int cy in ys)
                    for (int x = cx - 1; x <= cx + 1; x++)
                        for (int y = cy - 1; y <= cy + 1; y++)
                            image[x, y] = 100;

            // Pixels are 0 or 100, so a fraction of 0.5 puts the threshold at 50 and each 3x3
            // block becomes one spot.
            List<GlobItem> spots = Glob.GlobMask(Glob.BuildMask(image, 0.5, true));
            GlobItem[,] grid;
            Assert.True(Glob.CreateGlobGrid(spots, out grid, 60, 50));

            Assert.Equal(3, grid.GetLength(0));
            Assert.Equal(3, grid.GetLength(1));
            // grid is indexed [column, row], so grid[i, j] pairs xs[i] with ys[j].
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    Assert.Equal(new PointF(xs[i], ys[j]), grid[i, j].Center);
            // The neighbour links point between adjacent cells: right and below from the corner,
            // left and above from the far side.
            Assert.Same(grid[1, 0], grid[0, 0].GlobRight);
            Assert.Same(grid[0, 1], grid[0, 0].GlobBelow);
            Assert.Same(grid[1, 1], grid[2, 1].GlobLeft);
            Assert.Same(grid[2, 1], grid[2, 2].GlobAbove);
            Assert.Same(grid[2, 2], grid[1, 2].GlobRight);

            // two rows: one item is left in the pool at the top row's end, and it goes below it
            List<GlobItem> twoRows = new List<GlobItem>();
            foreach (int cx in xs)
                foreach (int cy in new[] { 10, 25 })
                    twoRows.Add(new GlobItem(new List<Point> { new Point(cx, cy) }));
            Assert.True(Glob.CreateGlobGrid(twoRows, out grid, 60, 35));
            Assert.Equal(new[] { 3, 2 }, new[] { grid.GetLength(0), grid.GetLength(1) });
            // The last item lands at column 2 of row 1, at (50, 25).
            Assert.Equal(new PointF(50, 25), grid[2, 1].Center);

            // An empty list gives false and a null grid.
            Assert.False(Glob.CreateGlobGrid(new List<GlobItem>(), out grid, 60, 50));
            Assert.Null(grid);
        }
    }
}
