/*
 * Formats a byte count as text, dividing by powers of 1024 up to the largest listed unit.
 */
using System;
using System.Collections.Generic;

namespace PictureFilter
{
    public static class IntToBytesExtension
    {
        const int PRECISION = 2;
        static IList<string> Units = new List<string> {"B", "KB", "MB", "GB", "TB"};

        public static string ToBytes(Int64 bytes)
        {
            // The unit index is floor(log1024 of bytes), with 0 for zero or negative counts; for
            // example, 1536 gives index 1 and prints "1.50 KB".
            double unit = Math.Floor(((bytes>0) ? Math.Log(bytes) : 0)/Math.Log(1024));
            unit = Math.Min(unit, Units.Count-1);
            double val = bytes / Math.Pow(1024, unit);
            return val.ToString(unit==0?"F0":"F"+PRECISION.ToString())+" "+Units[(int)unit];
        }
    }
}
