// Stand-in for the Goheer.EXIF library's types (served by no registry here).
using System;
using System.Collections;

namespace Goheer.EXIF
{
    public class translation : Hashtable
    {
    }

    public enum ExifMethods
    {
        GpsLatitudeRef = 1,
        GpsLatitude = 2,
        GpsLongitudeRef = 3,
        GpsLongitude = 4
    }

    public enum PropertyTagType
    {
        Rational = 5
    }

    public class GPSRational
    {
        public GPSRational(double value)
        {
        }

        public GPSRational(byte[] value)
        {
        }

        public byte[] ToBytes()
        {
            return new byte[24];
        }

        public double ToDouble()
        {
            return 0;
        }
    }

    public static class DateTimeConversion
    {
        public static DateTime ParseDate(string text)
        {
            throw new FormatException();
        }
    }
}
