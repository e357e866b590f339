// Stand-in for Emgu CV's structures and enums (Emgu CV is served by no registry here).
using System.Drawing;

namespace Emgu.CV.Structure
{
    /// <summary>
    /// Grey colour type of an Image&lt;Gray, byte&gt;.
    /// </summary>
    public struct Gray
    {
    }

    /// <summary>
    /// One detected object: the averaged rectangle of a group of overlapping hits.
    /// </summary>
    public struct MCvAvgComp
    {
        /// <summary>
        /// Where the object is, in image pixels.
        /// </summary>
        public Rectangle rect;
    }
}

namespace Emgu.CV.CvEnum
{
    /// <summary>
    /// Options of HaarCascade.Detect.
    /// </summary>
    public enum HAAR_DETECTION_TYPE
    {
        /// <summary>
        /// Skip windows with few edges (a speed-up only; this stand-in ignores it).
        /// </summary>
        DO_CANNY_PRUNING = 1
    }
}
