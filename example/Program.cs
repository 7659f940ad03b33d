/*
 * Builds a synthetic 90x90 lattice image, passes it through the library's spot, fitting and output
 * steps, and prints each result to the console. Glob.BuildMask thresholds the float image,
 * GlobMask groups the mask into spots, and CreateGlobGrid arranges the spots into a grid of
 * columns and rows. CalcCoefficients fits the same image, and CreateBitmap renders it to a PNG. A
 * short copy of the image serves as all three planes of a Radiance HDR file, and both files are
 * written to the current working directory.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using ZalmeLix;
using ZalmeLix.HDR;
using ZalmeLix.Utility;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            // A 90x90 image: a 3x3 lattice of bright 5x5 spots (200) on a darker background (20)
            const int size = 90;
            float[,] image = new float[size, size];
            short[,] plane = new short[size, size];
            for (int x = 0; x < size; x++)
                for (int y = 0; y < size; y++)
                {
                    // x % 30 lies within 2 of 15 for x in 13..17, 43..47 and 73..77, so the
                    // lattice has 9 spots of 25 pixels each, 225 bright pixels in all.
                    bool spot = Math.Abs(x % 30 - 15) <= 2 && Math.Abs(y % 30 - 15) <= 2;
                    image[x, y] = spot ? 200 : 20;
                    plane[x, y] = (short)image[x, y];
                }

            byte[,] mask = Glob.BuildMask(image, 0.5, true);
            Console.WriteLine("BuildMask: {0} of {1} pixels set", mask.Cast<byte>().Count(v => v == 1), mask.Length);

            var spots = Glob.GlobMask(mask);
            Console.WriteLine("GlobMask: {0} spots", spots.Count);

            GlobItem[,] grid;
            bool found = Glob.CreateGlobGrid(spots, out grid, size, size);
            Console.WriteLine("CreateGlobGrid: {0}, {1} columns x {2} rows", found, grid.GetLength(0), grid.GetLength(1));
            for (int row = 0; row < grid.GetLength(1); row++)
                Console.WriteLine("  row {0}: {1}", row, string.Join("  ", Enumerable.Range(0, grid.GetLength(0)).Select(col => grid[col, row].Center)));

            double peakCol = 0, peakRow = 0;
            double[] coefficients = ZalmeLix.SVD.SVD.CalcCoefficients(image, 1, ref peakCol, ref peakRow, false);
            Console.WriteLine("CalcCoefficients: centroid ({0:F2}, {1:F2}), coefficients {2}", peakCol, peakRow, string.Join(", ", coefficients.Select(c => c.ToString("F4"))));

            string png = Path.GetFullPath("lattice.png");
            // Gamma 1 over the range 0 to 200: spots map to 255, and the background of 20 maps to
            // 255 * 20 / 200 = 25.5, which is truncated as in BitmapTests.
            using (Bitmap bitmap = UnSafe.CreateBitmap(1, 0, 200, image, false, false, null))
                bitmap.Save(png, ImageFormat.Png);
            Console.WriteLine("CreateBitmap: {0}", png);

            string hdr = Path.GetFullPath("lattice.hdr");
            new RadianceRGBE().Write(hdr, plane, plane, plane, 0.01f, size, size);
            Console.WriteLine("RadianceRGBE.Write: {0} ({1} bytes)", hdr, new FileInfo(hdr).Length);
        }
    }
}
