// Stand-in for Emgu CV's structures and enums (Emgu CV is served by no registry here).
using System.Drawing;

namespace Emgu.CV.Structure
{
    public struct Gray
    {
    }

    public struct MCvAvgComp
    {
        public Rectangle rect;
    }
}

namespace Emgu.CV.CvEnum
{
    public enum HAAR_DETECTION_TYPE
    {
        DO_CANNY_PRUNING = 1
    }
}
