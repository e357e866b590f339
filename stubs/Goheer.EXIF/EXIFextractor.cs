// Stand-in for the Goheer.EXIF library's EXIFextractor (served by no registry here).
using System;
using System.Drawing;

namespace Goheer.EXIF
{
    public class EXIFextractor
    {
        public EXIFextractor(ref Image image, string separator)
        {
        }

        public object this[string name]
        {
            get { return null; }
        }

        public void setTag(int id, string value)
        {
        }

        public void setTag(int id, int len, short type, byte[] data)
        {
        }
    }
}
