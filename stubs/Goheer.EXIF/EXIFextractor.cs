// Stand-in for the Goheer.EXIF library's EXIFextractor (served by no registry here).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.Serialization;
using System.Text;

namespace Goheer.EXIF
{
    /// <summary>
    /// Reads the tags named in <see cref="translation"/> from an image as text, and sets tags on
    /// that image.
    /// </summary>
    public class EXIFextractor
    {
        private static readonly translation m_Translation = new translation();

        private readonly Image m_Image;
        private readonly string m_Separator;
        private readonly Dictionary<string, string> m_Values = new Dictionary<string, string>();

        /// <summary>
        /// Reads the tags the image holds; a tag with several values gives them joined by
        /// separator.
        /// </summary>
        public EXIFextractor(ref Image image, string separator)
        {
            m_Image = image;
            m_Separator = separator;
            foreach (PropertyItem item in image.PropertyItems)
            {
                Store(item);
            }
        }

        /// <summary>
        /// The named tag's value as text, or null when the image lacks it.
        /// </summary>
        public object this[string name]
        {
            get
            {
                string value;
                return m_Values.TryGetValue(name, out value) ? value : null;
            }
        }

        /// <summary>
        /// Sets an ASCII tag on the image; the text should end with the null EXIF expects.
        /// </summary>
        public void setTag(int id, string value)
        {
            byte[] data = Encoding.ASCII.GetBytes(value);
            setTag(id, data.Length, (short)PropertyTagType.ASCII, data);
        }

        /// <summary>
        /// Sets a tag of the given GDI+ type code, with len bytes of data, on the image.
        /// </summary>
        public void setTag(int id, int len, short type, byte[] data)
        {
            var item = (PropertyItem)FormatterServices.GetUninitializedObject(typeof(PropertyItem));
            item.Id = id;
            item.Len = len;
            item.Type = type;
            item.Value = data;
            m_Image.SetPropertyItem(item);
            Store(item);
        }

        private void Store(PropertyItem item)
        {
            string name = (string)m_Translation[item.Id];
            if (name != null)
            {
                m_Values[name] = Format(item);
            }
        }

        // Other types give null, as if the tag were absent.
        private string Format(PropertyItem item)
        {
            byte[] data = item.Value;
            switch ((PropertyTagType)item.Type)
            {
                case PropertyTagType.ASCII:
                    return Encoding.ASCII.GetString(data).TrimEnd('\0');
                case PropertyTagType.Short:
                    return Join(data, 2, i => BitConverter.ToUInt16(data, i));
                case PropertyTagType.Long:
                    return Join(data, 4, i => BitConverter.ToUInt32(data, i));
                case PropertyTagType.Rational:
                    return Join(data, 8, i => GPSRational.ReadRational(data, i));
                default:
                    return null;
            }
        }

        // Joins the numbers read at each size-byte step with the separator, in invariant
        // notation with up to six decimals.
        private string Join(byte[] data, int size, Func<int, double> read)
        {
            var parts = new List<string>();
            for (int offset = 0; offset + size <= data.Length; offset += size)
            {
                parts.Add(read(offset).ToString("0.######", CultureInfo.InvariantCulture));
            }
            return string.Join(m_Separator, parts);
        }
    }
}
