// Stand-in for Emgu CV's Image<TColor, TDepth> (Emgu CV is served by no registry here).
using System;
using System.Drawing;

namespace Emgu.CV
{
    public class Image<TColor, TDepth> : IDisposable
    {
        public Image(Bitmap bitmap)
        {
        }

        public void _EqualizeHist()
        {
        }

        public void Dispose()
        {
        }
    }
}
