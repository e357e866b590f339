// Stand-in for Emgu CV's Image<TColor, TDepth> (Emgu CV is served by no registry here): only Image<Gray, byte>.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    /// <summary>
    /// An image held in memory. Only the 8-bit grey form, Image&lt;Gray, byte&gt;, is supported.
    /// </summary>
    /// <typeparam name="TColor">Colour type; must be Gray</typeparam>
    /// <typeparam name="TDepth">Depth type; must be byte</typeparam>
    public class Image<TColor, TDepth> : IDisposable
    {
        /// <summary>
        /// Grey values, one byte a pixel, row after row without padding.
        /// </summary>
        private byte[] m_Data;

        /// <summary>
        /// Makes an 8-bit grey copy of a bitmap.
        /// </summary>
        /// <param name="bitmap">Source bitmap, of any pixel format GDI+ can convert to 32-bit ARGB</param>
        public Image(Bitmap bitmap)
        {
            if (typeof(TColor) != typeof(Gray) || typeof(TDepth) != typeof(byte))
                throw new NotSupportedException("Only Image<Gray, byte> is supported.");

            Width = bitmap.Width;
            Height = bitmap.Height;
            m_Data = new byte[Width * Height];
            var bitmapData = bitmap.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly,
                PixelFormat.Format32bppArgb);
            try
            {
                var row = new byte[Width * 4];
                for (var y = 0; y < Height; y++)
                {
                    Marshal.Copy(bitmapData.Scan0 + y * bitmapData.Stride, row, 0, row.Length);
                    for (var x = 0; x < Width; x++)
                    {
                        // Bytes are B, G, R, A; the usual luma weights, in fixed point.
                        var i = x * 4;
                        m_Data[y * Width + x] = (byte)((114 * row[i] + 587 * row[i + 1] + 299 * row[i + 2] + 500) / 1000);
                    }
                }
            }
            finally
            {
                bitmap.UnlockBits(bitmapData);
            }
        }

        /// <summary>
        /// Width in pixels.
        /// </summary>
        internal int Width { get; private set; }

        /// <summary>
        /// Height in pixels.
        /// </summary>
        internal int Height { get; private set; }

        /// <summary>
        /// Grey values, one byte a pixel, row after row without padding.
        /// </summary>
        internal byte[] Data
        {
            get
            {
                if (m_Data == null)
                    throw new ObjectDisposedException(GetType().Name);
                return m_Data;
            }
        }

        /// <summary>
        /// Equalizes the histogram in place: each grey level maps to its place in the cumulative
        /// histogram, stretched to 0..255. A single-level image is left as it is.
        /// </summary>
        public void _EqualizeHist()
        {
            var data = Data;
            var histogram = new int[256];
            foreach (var value in data)
                histogram[value]++;

            var lowest = 0;
            while (lowest < 255 && histogram[lowest] == 0)
                lowest++;
            var spread = data.Length - histogram[lowest];
            if (spread == 0)
                return;

            var map = new byte[256];
            var cumulative = 0;
            for (var level = lowest + 1; level < 256; level++)
            {
                cumulative += histogram[level];
                map[level] = (byte)Math.Round(255.0 * cumulative / spread);
            }
            for (var i = 0; i < data.Length; i++)
                data[i] = map[data[i]];
        }

        /// <summary>
        /// Releases the pixel buffer.
        /// </summary>
        public void Dispose()
        {
            m_Data = null;
        }
    }
}
