// Stand-in for AForge.Imaging's ComplexImage (AForge.NET is served by no registry here).
using System;
using System.Drawing;

namespace AForge.Imaging
{
    public class ComplexImage
    {
        public static ComplexImage FromBitmap(Bitmap image)
        {
            throw new NotImplementedException();
        }

        public void ForwardFourierTransform()
        {
            throw new NotImplementedException();
        }

        public Bitmap ToBitmap()
        {
            throw new NotImplementedException();
        }
    }
}
