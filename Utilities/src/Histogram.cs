using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace Utilities {
    /// <summary>
    /// Static class used to create greyscale histogram for a given bitmap.
    /// </summary>
    public static class Histogram {
        /// <summary>
        /// Reutrns the greyscale histogram for the npassed in bitmap. Each color channel in a 64 bin histogram.
        /// </summary>
        /// <param name="image">Bitmap to be used for creating the greyscale image.</param>
        /// <param name="redHistogram">Greyscale histogram for the red channel.</param>
        /// <param name="greenHistogram">Greyscale histogram for the green channel.</param>
        /// <param name="blueHistogram">Greyscale histogram for the blue channel.</param>
        public static unsafe void GetHistogram(Bitmap image, out int[] redHistogram,
         out int[] greenHistogram, out int[] blueHistogram) {
            // create new histograms for each color channel for this image
            redHistogram = new int[64];
            greenHistogram = new int[64];
            blueHistogram = new int[64];

            bool disposeNewImage = false;
            // image type is not correct so correct
            if (image.PixelFormat != PixelFormat.Format24bppRgb) {
                image = image.Clone(new Rectangle(0, 0, image.Width, image.Height),
                 PixelFormat.Format24bppRgb);
                disposeNewImage = true;
            }

            BitmapData bitmapData = null;

            try {
                bitmapData = image.LockBits(new Rectangle(0, 0, image.Width, image.Height),
                 ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                int height = bitmapData.Height;
                int width = bitmapData.Width;

                int offset = 3;
                
                int redOffset = 2;
                int greenOffset = 1;
                int blueOffset = 0;
                // calculate number of padding in each row
                int padding = bitmapData.Stride - width * offset;
                byte* image_pointer = (byte*)bitmapData.Scan0;

                for (int y = 0; y < height; y++) {
                    for (int x = 0; x < width; x++) {
                        // pure black and pure white pixels are left out
                        if 
                        (
                            (image_pointer[blueOffset] != 0 || 
                            image_pointer[greenOffset] != 0 || 
                            image_pointer[redOffset] != 0
                            )
                            &&
                            (
                              image_pointer[blueOffset] != 255 || 
                              image_pointer[greenOffset] != 255 || 
                              image_pointer[redOffset] != 255
                            )
                        ) {
                            blueHistogram[image_pointer[blueOffset] / 4]++;
                            greenHistogram[image_pointer[greenOffset] / 4]++;
                            redHistogram[image_pointer[redOffset] / 4]++;
                        }
                        // step by 3 - color is has R, G and B channels, so offset must be 3
                        image_pointer += offset;
                    } // for x
                    image_pointer += padding;
                }
            }
            finally {
                if (bitmapData != null)
                    image.UnlockBits(bitmapData);
                if (disposeNewImage)
                    image.Dispose();
            }
        }

        /// <summary>
        /// Helper function to compute the correlation coefficient between two histograms. Speciifcally the 
        /// normailzed correlation coefficient.
        /// </summary>
        /// <param name="histogram1">First histogram</param>
        /// <param name="histogram2">Second histogram</param>
        /// <returns></returns>
        public static double CompareHistogram(int[] histogram1, int[] histogram2) {
            if (histogram1.Count() != histogram2.Count()) {
                return 0;
            }
            double xp = 0;
            double xt = 0;
            double top = 0;
            double bot1 = 0;
            double bot2 = 0;
            for (int z = 0; z < histogram1.Count(); z++) {
                xp += histogram1[z];
                xt += histogram2[z];
            }
            xp /= histogram1.Count();
            xt /= histogram2.Count();
            for (int z = 0; z < histogram1.Count(); z++) {
                double dp = histogram1[z] - xp;
                double dt = histogram2[z] - xt;
                top += dp * dt;
                bot1 += dp * dp;
                bot2 += dt * dt;
            }
            return top / Math.Sqrt(bot1 * bot2);
        }
    }
}
