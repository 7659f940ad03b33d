/*
 * Checks the library's bitmap rendering and editing by reading back single pixels.
 * CreateBitmapTrueColor runs on a two-pixel plane with plain and with sRGB conversion.
 * CreateBitmap runs in grey with several gammas and ranges, and again with a false-colour table.
 * The search-and-replace, crop and overlay helpers run on small filled bitmaps.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Xunit;

namespace ZalmeLix.Tests
{
    public class BitmapTests
    {
        private static Bitmap Filled(int width, int height, Color color)
        {
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                    bitmap.SetPixel(x, y, color);
            return bitmap;
        }

        private static void AssertPixel(Bitmap bitmap, int x, int y, int r, int g, int b)
        {
            Color c = bitmap.GetPixel(x, y);
            // Only R, G and B are compared, so alpha is ignored.
            Assert.Equal(new[] { r, g, b }, new int[] { c.R, c.G, c.B });
        }

        [Fact]
        public void CreateBitmapTrueColorScalesByMeanPlusThreeSigma()
        {
            // each plane is 0 and 100: mean 50, sigma 50, so the scale is 1/200 and 100 becomes 0.5
            short[,] plane = { { 0 }, { 100 } };
            float[] rgbFactor = { 1, 1, 1 };
            byte[,] grey = new byte[2, 1];

            Bitmap unity = UnSafe.CreateBitmapTrueColor(plane, plane, plane, 1, 2, 0, 0, 0, rgbFactor, false, 1, true, ref grey);
            AssertPixel(unity, 0, 0, 0, 0, 0);
            // 0.5 of 255 is 127.5, and the expected 127 shows that the result is truncated.
            AssertPixel(unity, 1, 0, 127, 127, 127);
            // The grey array passed by reference receives the same level, 127.
            Assert.Equal(127, grey[1, 0]);

            // sRGB matrix rows sum to 1.2048, 0.9484 and 0.9087, then the sRGB curve; black becomes the background
            Bitmap srgb = UnSafe.CreateBitmapTrueColor(plane, plane, plane, 1, 0, 0, 0, 0, rgbFactor, true, 1, false, ref grey);
            AssertPixel(srgb, 0, 0, 176, 196, 222);
            AssertPixel(srgb, 1, 0, 203, 183, 179);
        }

        [Fact]
        public void CreateBitmapGreyAndFalseColour()
        {
            float[,] values = { { 0 }, { 5 }, { 20 } };
            Bitmap grey = UnSafe.CreateBitmap(1, 0, 10, values, false, false, null);
            AssertPixel(grey, 0, 0, 0, 0, 0);
            // With gamma 1 from 0 to 10, 5 maps to 127, and 20, beyond the maximum, is held at
            // 255.
            AssertPixel(grey, 1, 0, 127, 127, 127);
            AssertPixel(grey, 2, 0, 255, 255, 255);

            // gamma 2: 255 * (5 / 10)^2 = 63.75
            AssertPixel(UnSafe.CreateBitmap(2, 0, 10, values, false, false, null), 1, 0, 63, 63, 63);
            // from a minimum of 10 the range is 10, so 20 reaches full scale
            AssertPixel(UnSafe.CreateBitmap(2, 10, 20, values, false, false, null), 2, 0, 255, 255, 255);

            Color[] table = new Color[256];
            for (int i = 0; i < 256; i++)
                table[i] = Color.FromArgb(i, 255 - i, 0);
            Bitmap falseColour = UnSafe.CreateBitmap(1, 0, 10, values, true, true, table);
            // A zero value takes the same background colour as black in the sRGB case, not
            // table[0].
            AssertPixel(falseColour, 0, 0, 176, 196, 222);
            // 5 out of 10 selects entry 127, which is (127, 128, 0).
            AssertPixel(falseColour, 1, 0, 127, 128, 0);
        }

        [Fact]
        public void BitmapEdits()
        {
            Bitmap bitmap = Filled(4, 3, Color.Black);
            bitmap.SetPixel(1, 1, Color.Red);
            bitmap.SetPixel(2, 1, Color.White);
            UnSafe.SearchAndReplaceBitmapColor(bitmap, Color.Red, Color.Blue);
            AssertPixel(bitmap, 1, 1, 0, 0, 255);
            AssertPixel(bitmap, 2, 1, 255, 255, 255);

            // The crop keeps the smallest box around the pixels that differ from black: columns 1
            // and 2 of row 1.
            Bitmap cropped = UnSafe.CropBitmapBorder(bitmap);
            Assert.Equal(new Size(2, 1), cropped.Size);
            AssertPixel(cropped, 0, 0, 0, 0, 255);
            Bitmap white = Filled(4, 3, Color.White);
            white.SetPixel(3, 0, Color.Red);
            // With white as the border colour, only the red pixel at (3, 0) remains.
            Assert.Equal(new Size(1, 1), UnSafe.CropBitmapBorder(white, Color.White).Size);

            Bitmap overlay = Filled(4, 3, Color.Black);
            overlay.SetPixel(3, 2, Color.Lime);
            UnSafe.OverlayBitmap(bitmap, overlay);
            AssertPixel(bitmap, 3, 2, 0, 255, 0);
            // Black overlay pixels leave the bitmap as it was, so the blue pixel survives.
            AssertPixel(bitmap, 1, 1, 0, 0, 255);
        }
    }
}
