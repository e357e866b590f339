// Stand-in for the Goheer.EXIF library's types (served by no registry here).
using System.Collections;

namespace Goheer.EXIF
{
    /// <summary>
    /// EXIF tag id to tag name, for the tags the program reads and a few common camera tags.
    /// </summary>
    public class translation : Hashtable
    {
        /// <summary>
        /// Fills the table.
        /// </summary>
        public translation()
        {
            Add(0x0001, "Gps LatitudeRef");
            Add(0x0002, "Gps Latitude");
            Add(0x0003, "Gps LongitudeRef");
            Add(0x0004, "Gps Longitude");
            Add(0x0007, "Gps GpsTime");
            Add(0x010F, "Equip Make");
            Add(0x0110, "Equip Model");
            Add(0x0112, "Orientation");
            Add(0x0132, "Date Time");
            Add(0x5029, "Thumbnail Orientation");
            Add(0x829A, "Exposure Time");
            Add(0x829D, "F-Number");
            Add(0x8827, "ISO Speed");
            Add(0x9003, "DTOrig");
            Add(0x9004, "DTDigitized");
            Add(0x920A, "Focal Length");
        }
    }

    /// <summary>
    /// Ids of the GPS tags.
    /// </summary>
    public enum ExifMethods
    {
        GpsLatitudeRef = 1,
        GpsLatitude = 2,
        GpsLongitudeRef = 3,
        GpsLongitude = 4
    }

    /// <summary>
    /// GDI+ property item type codes.
    /// </summary>
    public enum PropertyTagType
    {
        ASCII = 2,
        Short = 3,
        Long = 4,
        Rational = 5
    }
}
