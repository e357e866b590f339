// Stand-in for the Goheer.EXIF library's GPSRational (served by no registry here).
using System;

namespace Goheer.EXIF
{
    /// <summary>
    /// A GPS coordinate magnitude as degrees, minutes and seconds, the form of the EXIF GPS
    /// latitude and longitude tags.
    /// </summary>
    public class GPSRational
    {
        // Seconds are stored in thousandths, about 3 cm on the ground.
        private const uint SecondsDenominator = 1000;

        private readonly double m_Degrees;
        private readonly double m_Minutes;
        private readonly double m_Seconds;

        /// <summary>
        /// Splits non-negative decimal degrees into degrees, minutes and seconds.
        /// </summary>
        public GPSRational(double value)
        {
            m_Degrees = Math.Floor(value);
            double minutes = (value - m_Degrees) * 60;
            m_Minutes = Math.Floor(minutes);
            m_Seconds = (minutes - m_Minutes) * 60;
        }

        /// <summary>
        /// Reads the 24-byte EXIF value: three unsigned rationals, each a little-endian 4-byte
        /// numerator and denominator, for degrees, minutes and seconds.
        /// </summary>
        public GPSRational(byte[] value)
        {
            m_Degrees = ReadRational(value, 0);
            m_Minutes = ReadRational(value, 8);
            m_Seconds = ReadRational(value, 16);
        }

        /// <summary>
        /// The 24-byte EXIF value: degrees/1, minutes/1, seconds/1000.
        /// </summary>
        public byte[] ToBytes()
        {
            var bytes = new byte[24];
            WriteRational(bytes, 0, (uint)m_Degrees, 1);
            WriteRational(bytes, 8, (uint)m_Minutes, 1);
            WriteRational(bytes, 16, (uint)Math.Round(m_Seconds * SecondsDenominator),
                          SecondsDenominator);
            return bytes;
        }

        /// <summary>
        /// The value in decimal degrees.
        /// </summary>
        public double ToDouble()
        {
            return m_Degrees + m_Minutes / 60 + m_Seconds / 3600;
        }

        /// <summary>
        /// Reads the unsigned rational at offset: a little-endian numerator, then denominator.
        /// </summary>
        internal static double ReadRational(byte[] bytes, int offset)
        {
            return BitConverter.ToUInt32(bytes, offset)
                / (double)BitConverter.ToUInt32(bytes, offset + 4);
        }

        private static void WriteRational(byte[] bytes, int offset, uint numerator,
                                          uint denominator)
        {
            BitConverter.GetBytes(numerator).CopyTo(bytes, offset);
            BitConverter.GetBytes(denominator).CopyTo(bytes, offset + 4);
        }
    }
}
