// Stand-in for the Goheer.EXIF library's DateTimeConversion (served by no registry here).
using System;
using System.Globalization;

namespace Goheer.EXIF
{
    /// <summary>
    /// Parses EXIF date texts.
    /// </summary>
    public static class DateTimeConversion
    {
        /// <summary>
        /// Parses "yyyy:MM:dd HH:mm:ss", with or without a trailing null; throws a
        /// FormatException on any other text, the empty string included.
        /// </summary>
        public static DateTime ParseDate(string text)
        {
            return DateTime.ParseExact(text.TrimEnd('\0'), "yyyy:MM:dd HH:mm:ss",
                                       CultureInfo.InvariantCulture);
        }
    }
}
