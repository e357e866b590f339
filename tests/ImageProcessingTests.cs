/*
 * Checks three image routines from Utilities against bitmaps drawn with GDI+: the sharpness score,
 * the 2D FFT picture and the conversion of a bitmap to a complex image. Each test builds its own
 * bitmaps through Filled, so no state is shared between tests.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Utilities;
using Xunit;

namespace PictureFilter.Tests
{
    public class ImageProcessingTests
    {
        /// <summary>
        /// Gives a bitmap of the given size and pixel format, cleared to one colour; the Graphics
        /// is disposed before returning, so callers can open their own Graphics on it.
        /// </summary>
        private static Bitmap Filled(int width, int height, PixelFormat format, Color colour)
        {
            var bitmap = new Bitmap(width, height, format);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(colour);
            }
            return bitmap;
        }

        [Fact]
        public void SharpImageScoresAboveFlatOne()
        {
            var flat = Filled(64, 64, PixelFormat.Format32bppArgb, Color.Red);
            var sharp = Filled(64, 64, PixelFormat.Format32bppArgb, Color.Red);
            using (var graphics = Graphics.FromImage(sharp))
            {
                // Lays 8×8 blue squares on the red picture in a checkerboard: x%16 starts even
                // columns at y=0 and odd ones at y=8, and y steps 16, so x=8 gives squares at y=8,
                // 24, 40 and 56.
                for (var x = 0; x < 64; x += 8)
                {
                    for (var y = x % 16; y < 64; y += 16)
                    {
                        graphics.FillRectangle(Brushes.Blue, x, y, 8, 8);
                    }
                }
            }

            // Only the order of the two scores is asserted, not their values.
            Assert.True(ImageProcessing.ComputeSharpnessIndicator(sharp) > ImageProcessing.ComputeSharpnessIndicator(flat));
        }

        [Fact]
        public void FftImageHasCropSizeAndZeroFrequencyBrightest()
        {
            var picture = Filled(100, 70, PixelFormat.Format24bppRgb, Color.Black);
            using (var graphics = Graphics.FromImage(picture))
            {
                graphics.FillRectangle(Brushes.White, 30, 20, 40, 30);
            }

            // The input is 100×70 with a 40×30 white block on black, yet the test expects a 64×64
            // result.
            var fft = ImageProcessing.Compute2DFFTBitmap(picture);

            Assert.Equal(new Size(64, 64), fft.Size);
            // The origin must be full white and, by the loop below, the only pixel at 255.
            Assert.Equal(255, fft.GetPixel(0, 0).R);
            for (var x = 0; x < 64; x++)
            {
                for (var y = 0; y < 64; y++)
                {
                    Assert.True(x + y == 0 || fft.GetPixel(x, y).R < 255);
                }
            }
        }

        [Theory]
        [InlineData(PixelFormat.Format24bppRgb)]
        [InlineData(PixelFormat.Format32bppArgb)]
        public void RedPictureGreyFollowsRedWeight(PixelFormat format)
        {
            var complexImage = ImageConversion.BitmapToComplexImage(Filled(64, 64, format, Color.Red));

            // 76 is 0.299 × 255 ≈ 76.2 rounded down, the red weight the test name refers to; both
            // pixel formats must give the same grey.
            Assert.Equal(76, complexImage.Data[10, 20].Re);
        }
    }
}
