// Stand-in for AForge.Imaging's ComplexImage (AForge.NET is served by no registry here).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace AForge.Imaging
{
    /// <summary>
    /// A grayscale image held as complex numbers, for the Fourier transform.
    /// </summary>
    public class ComplexImage
    {
        private readonly Complex[,] m_Data;

        private ComplexImage(Complex[,] data)
        {
            m_Data = data;
        }

        /// <summary>
        /// Gets the image data, indexed [y, x]; before the transform the real parts are the
        /// grey levels 0..255.
        /// </summary>
        public Complex[,] Data
        {
            get { return m_Data; }
        }

        /// <summary>
        /// Creates a complex image from an 8bpp grayscale bitmap whose sides are powers of two.
        /// </summary>
        /// <param name="image">Format8bppIndexed bitmap; its palette indices are the grey levels.</param>
        /// <returns>The complex image.</returns>
        public static ComplexImage FromBitmap(Bitmap image)
        {
            if (image.PixelFormat != PixelFormat.Format8bppIndexed)
            {
                throw new ArgumentException("Only 8bpp grayscale images are supported.");
            }
            if (!IsPowerOfTwo(image.Width) || !IsPowerOfTwo(image.Height))
            {
                throw new ArgumentException("Image width and height must be powers of two.");
            }

            var width = image.Width;
            var height = image.Height;
            var data = new Complex[height, width];
            var bits = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, image.PixelFormat);
            var row = new byte[width];
            for (var y = 0; y < height; y++)
            {
                Marshal.Copy(bits.Scan0 + y * bits.Stride, row, 0, width);
                for (var x = 0; x < width; x++)
                {
                    data[y, x].Re = row[x];
                }
            }
            image.UnlockBits(bits);
            return new ComplexImage(data);
        }

        /// <summary>
        /// Applies the forward 2D Fourier transform in place (unscaled, zero frequency at [0, 0]).
        /// </summary>
        public void ForwardFourierTransform()
        {
            var height = m_Data.GetLength(0);
            var width = m_Data.GetLength(1);
            var row = new Complex[width];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    row[x] = m_Data[y, x];
                }
                Transform(row);
                for (var x = 0; x < width; x++)
                {
                    m_Data[y, x] = row[x];
                }
            }
            var column = new Complex[height];
            for (var x = 0; x < width; x++)
            {
                for (var y = 0; y < height; y++)
                {
                    column[y] = m_Data[y, x];
                }
                Transform(column);
                for (var y = 0; y < height; y++)
                {
                    m_Data[y, x] = column[y];
                }
            }
        }

        /// <summary>
        /// Returns an 8bpp grayscale picture of the magnitudes, scaled so the largest is 255.
        /// </summary>
        /// <returns>The picture, not shifted: the zero frequency is at (0, 0).</returns>
        public Bitmap ToBitmap()
        {
            var height = m_Data.GetLength(0);
            var width = m_Data.GetLength(1);
            var max = 0.0;
            foreach (var value in m_Data)
            {
                max = Math.Max(max, Magnitude(value));
            }
            var scale = max > 0 ? 255 / max : 0;

            var bitmap = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
            var palette = bitmap.Palette;
            for (var i = 0; i < 256; i++)
            {
                palette.Entries[i] = Color.FromArgb(i, i, i);
            }
            bitmap.Palette = palette;

            var bits = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            var row = new byte[width];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    row[x] = (byte)Math.Min(255, Magnitude(m_Data[y, x]) * scale);
                }
                Marshal.Copy(row, 0, bits.Scan0 + y * bits.Stride, width);
            }
            bitmap.UnlockBits(bits);
            return bitmap;
        }

        private static bool IsPowerOfTwo(int n)
        {
            return n > 0 && (n & (n - 1)) == 0;
        }

        private static double Magnitude(Complex value)
        {
            return Math.Sqrt(value.Re * value.Re + value.Im * value.Im);
        }

        /// <summary>
        /// Iterative radix-2 forward FFT of a power-of-two length array, in place.
        /// </summary>
        private static void Transform(Complex[] data)
        {
            var n = data.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                var bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                {
                    j ^= bit;
                }
                j ^= bit;
                if (i < j)
                {
                    var swap = data[i];
                    data[i] = data[j];
                    data[j] = swap;
                }
            }
            for (var length = 2; length <= n; length <<= 1)
            {
                var half = length / 2;
                var angle = -2 * Math.PI / length;
                for (var start = 0; start < n; start += length)
                {
                    for (var k = 0; k < half; k++)
                    {
                        var wRe = Math.Cos(angle * k);
                        var wIm = Math.Sin(angle * k);
                        var a = data[start + k];
                        var b = data[start + k + half];
                        var tRe = b.Re * wRe - b.Im * wIm;
                        var tIm = b.Re * wIm + b.Im * wRe;
                        data[start + k] = new Complex { Re = a.Re + tRe, Im = a.Im + tIm };
                        data[start + k + half] = new Complex { Re = a.Re - tRe, Im = a.Im - tIm };
                    }
                }
            }
        }
    }
}
