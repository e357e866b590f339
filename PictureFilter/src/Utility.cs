namespace PictureFilter
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    /// <summary>
    /// The utility class. This class stores static functions.
    /// This is being done to keep the main program smaller and also
    /// maintain simplicity.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Create Image source
        /// </summary>
        /// <param name="filename">The filename path</param>
        /// <param name="decodeWidth">The Decode width</param>
        /// <param name="decodeHeight">The Decode height</param>
        /// <returns>Bitmap image</returns>
        public static BitmapSource CreateImageSource(string filename, int decodeWidth, int decodeHeight)
        {
            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            // OnLoad decodes the whole image at EndInit, so the file is not held open afterwards.
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;

            bitmapImage.UriSource = new Uri(filename, UriKind.Absolute);
            // Both dimensions are set, so the image is decoded at exactly this size. Callers pass
            // sizes that keep the aspect ratio.
            bitmapImage.DecodePixelWidth = decodeWidth;
            bitmapImage.DecodePixelHeight = decodeHeight;
            bitmapImage.EndInit();

            // Pbgra32 has 4 bytes per pixel, so one int holds one pixel. The stride is width * 4,
            // e.g. 800 bytes for 200 pixels.
            var convertedBitmap = new FormatConvertedBitmap(bitmapImage, PixelFormats.Pbgra32, null, 0);

            var writeableBitmap = new WriteableBitmap(convertedBitmap);
            var width = writeableBitmap.PixelWidth;
            var height = writeableBitmap.PixelHeight;
            var pixels = new int[width * height];
            var stride = writeableBitmap.PixelWidth * (writeableBitmap.Format.BitsPerPixel / 8);

            // The pixels are copied out and written back unchanged into the WriteableBitmap.
            writeableBitmap.CopyPixels(pixels, stride, 0);
            writeableBitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);

            bitmapImage = null;

            return writeableBitmap;
        }

        /// <summary>
        /// Converts to a bitmap.
        /// </summary>
        /// <param name="bitmapSource">The bitmap source</param>
        /// <returns>The Windows form version of Bitmap from the WPF Bitmap</returns>
        public static Bitmap Convert(BitmapSource bitmapSource)
        {
            // Assumes the source has 4 premultiplied bytes per pixel, as CreateImageSource gives.
            // With a 32bpp GDI+ bitmap the row stride is also width * 4, so a single Marshal.Copy
            // fills it. The caller owns the returned Bitmap.
            int stride = bitmapSource.PixelWidth * 4;
            byte[] bits = new byte[stride * bitmapSource.PixelHeight];
            bitmapSource.CopyPixels(bits, stride, 0);
            Bitmap myBitmap = new Bitmap(bitmapSource.PixelWidth, bitmapSource.PixelHeight, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            BitmapData myBitmapData = myBitmap.LockBits(new Rectangle(0, 0, myBitmap.Width, myBitmap.Height),
                                                        ImageLockMode.WriteOnly, myBitmap.PixelFormat);
            Marshal.Copy(bits, 0, myBitmapData.Scan0, bits.Length);
            myBitmap.UnlockBits(myBitmapData);
            return myBitmap;
        }

        /// <summary>
        /// Converts to a bitmap image.
        /// </summary>
        /// <param name="bitmap">The bitmap.</param>
        /// <returns>The WPF version of Bitmap from the Windows Forms Bitmap</returns>
        public static BitmapImage Convert(Bitmap bitmap)
        {
            BitmapImage bi = new BitmapImage();

            using (MemoryStream stream = new MemoryStream())
            {
                // A PNG round trip keeps the BitmapImage independent of the Bitmap. OnLoad reads
                // the stream before the using block disposes it.
                bitmap.Save(stream, ImageFormat.Png);
                stream.Position = 0;
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.UriSource = null;
                bi.StreamSource = stream;
                bi.EndInit();
            }

            return bi;
        }

        /// <summary>
        /// Applies the correct orientation
        /// </summary>
        /// <param name="imageControl">The image to be corrected</param>
        /// <param name="pictureGui">The picture in question</param>
        /// <param name="thumbnail">The thumbnail needs to be rotated</param>
        public static void CorrectForOrientation(System.Windows.Controls.Image imageControl, PictureGUI pictureGui, bool thumbnail)
        {
            // The children apply in order: mirror first, then rotate.
            TransformGroup group = new TransformGroup();

            // Apply mirroring
            group.Children.Add(new ScaleTransform(pictureGui.ScaleX(thumbnail), pictureGui.ScaleY(thumbnail)));
            group.Children.Add(new RotateTransform(pictureGui.Angle(thumbnail)));
            group.Children.Add(new TranslateTransform(0, 0));

            // Rotation and mirroring happen about the control's centre, not its top-left corner.
            imageControl.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);

            //transform the control...and life is good.
            imageControl.RenderTransform = group;
        }
    }
}
