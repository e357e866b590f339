// Stand-in for Emgu CV's HaarCascade (Emgu CV is served by no registry here).
using System;
using System.Drawing;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    public class HaarCascade
    {
        public HaarCascade(string fileName)
        {
        }

        public MCvAvgComp[] Detect(Image<Gray, byte> image, double scaleFactor, int minNeighbors,
            HAAR_DETECTION_TYPE flag, Size minSize, Size maxSize)
        {
            return new MCvAvgComp[0];
        }
    }
}
