// Stand-in for AForge.Imaging.Filters.Convolution (AForge.NET is served by no registry here).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace AForge.Imaging.Filters
{
    /// <summary>
    /// Convolution filter for 24 and 32bpp colour images.
    /// </summary>
    public class Convolution
    {
        private readonly int[,] m_Kernel;
        private readonly int m_Divisor;

        /// <summary>
        /// Creates the filter; results are divided by the kernel's sum, or by 1 when it is 0.
        /// </summary>
        /// <param name="kernel">Kernel indexed [row, column], with odd sides.</param>
        public Convolution(int[,] kernel)
        {
            m_Kernel = kernel;
            var sum = 0;
            foreach (var weight in kernel)
            {
                sum += weight;
            }
            m_Divisor = sum == 0 ? 1 : sum;
        }

        /// <summary>
        /// Convolves the red, green and blue channels of the image in place, clamping results
        /// to 0..255 and coordinates to the image border; alpha is left as it is.
        /// </summary>
        /// <param name="image">24 or 32bpp bitmap.</param>
        public void ApplyInPlace(Bitmap image)
        {
            var pixelSize = Image.GetPixelFormatSize(image.PixelFormat) / 8;
            if (pixelSize != 3 && pixelSize != 4)
            {
                throw new ArgumentException("Only 24 and 32bpp images are supported.");
            }

            var width = image.Width;
            var height = image.Height;
            var bits = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, image.PixelFormat);
            var stride = bits.Stride;
            var source = new byte[stride * height];
            Marshal.Copy(bits.Scan0, source, 0, source.Length);
            var result = (byte[])source.Clone();
            var kernelHeight = m_Kernel.GetLength(0);
            var kernelWidth = m_Kernel.GetLength(1);

            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    for (var channel = 0; channel < 3; channel++)
                    {
                        var sum = 0;
                        for (var ky = 0; ky < kernelHeight; ky++)
                        {
                            var sy = Math.Min(Math.Max(y + ky - kernelHeight / 2, 0), height - 1);
                            for (var kx = 0; kx < kernelWidth; kx++)
                            {
                                var sx = Math.Min(Math.Max(x + kx - kernelWidth / 2, 0), width - 1);
                                sum += m_Kernel[ky, kx] * source[sy * stride + sx * pixelSize + channel];
                            }
                        }
                        result[y * stride + x * pixelSize + channel] = (byte)Math.Min(Math.Max(sum / m_Divisor, 0), 255);
                    }
                }
            }

            Marshal.Copy(result, 0, bits.Scan0, result.Length);
            image.UnlockBits(bits);
        }
    }
}
