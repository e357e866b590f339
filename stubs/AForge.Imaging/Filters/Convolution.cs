// Stand-in for AForge.Imaging.Filters.Convolution (AForge.NET is served by no registry here).
using System;
using System.Drawing;

namespace AForge.Imaging.Filters
{
    public class Convolution
    {
        public Convolution(int[,] kernel)
        {
        }

        public void ApplyInPlace(Bitmap image)
        {
            throw new NotImplementedException();
        }
    }
}
