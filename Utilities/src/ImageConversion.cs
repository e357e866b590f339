using System;
using System.Drawing;
using System.Drawing.Imaging;
using AForge;
using AForge.Imaging;

namespace Utilities {

    /// <summary>
    /// Static class to convert a bitmap into a complex image used by AForge.
    /// </summary>
    public static class ImageConversion {

        /// <summary>
        /// Returns a aforge complex image based on a bitmap image.
        /// </summary>
        /// <param name="bmp">Bitmap image we're converting into a complex image.</param>
        /// <returns></returns>
        public static unsafe ComplexImage BitmapToComplexImage(Bitmap bmp) {
            // This image must have a width and height of a power of 2.

            // 1. Crop the image to the largest size that's a power of 2 in both directions.
            var log2W = Math.Floor(Math.Log(bmp.Width, 2));
            var w = (int)Math.Pow(2, log2W);
            var log2H = Math.Floor(Math.Log(bmp.Height, 2));
            var h = (int)Math.Pow(2, log2H);
            var ulX = bmp.Width / 2 - w / 2;
            var ulY = bmp.Height / 2 - h / 2;

            // Create a grayscale version of this image.
            var currentFormat = bmp.PixelFormat;
            var newBmp = new Bitmap(w, h, PixelFormat.Format8bppIndexed);
            var newPalette = newBmp.Palette; // We need to create a new colour palette
            for (var i = 0; i < 256; i++) {
                newPalette.Entries[i] = System.Drawing.Color.FromArgb(255, i, i, i);
            }
            newBmp.Palette = newPalette;

            // Figure out how many bytes to indent per row.
            int bppModifier;
            switch (currentFormat) {
            case PixelFormat.Format24bppRgb:
                bppModifier = 3;
                break;
            case PixelFormat.Format32bppArgb:
                bppModifier = 4;
                break;
            case PixelFormat.Format32bppRgb:
                bppModifier = 4;
                break;
            default:
                throw new System.InvalidOperationException("Image format not supported");
            }
            // Lock the image for access
            var currentPic = bmp.LockBits(new Rectangle(ulX, ulY, w, h), ImageLockMode.ReadOnly, currentFormat);
            var newPic = newBmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, 
                PixelFormat.Format8bppIndexed);
            // Get the pointer to the image bits.
            int currentStride = currentPic.Stride;
            int newStride = newPic.Stride;

            var currentScan0 = (byte*)currentPic.Scan0;
            var newScan0 = (byte*)newPic.Scan0;
                      
            if (bppModifier == 3) {
                for (var y = 0; y < h; ++y) {
                    var iOld = 0;
                    int x;
                    for (x = 0; x < w; ++x) {
                        newScan0[y * newStride + x] = (byte) (0.299f * currentScan0[y * currentStride + iOld + 2]
                                                              + 0.587f * currentScan0[y * currentStride + iOld + 1]
                                                              + 0.114f * currentScan0[y * currentStride + iOld + 0]);
                        iOld += 3;
                    }
                }
            }
            else {
                for (var y = 0; y < h; ++y) {
                    var iOld = 0;
                    int x;
                    for (x = 0; x < w; ++x) {
                        newScan0[y * newStride + x] 
                            = (byte) ((currentScan0[y * currentStride + iOld + 3] / 255f) 
                            * (0.299f * currentScan0[y * currentStride + iOld + 2] 
                            + 0.587f * currentScan0[y * currentStride + iOld + 1] 
                            + 0.114f * currentScan0[y * currentStride + iOld + 0]));
                        iOld += 4;
                    }                
                }
            }

            bmp.UnlockBits(currentPic);
            newBmp.UnlockBits(newPic);

            using (newBmp) {
                return ComplexImage.FromBitmap(newBmp);
            }
        }
    }
}
