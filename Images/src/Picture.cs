/*
 * Describes one image file for storage through NHibernate. The constructor that takes a path reads
 * size, dates, orientation, GPS position and colour histograms from the file and its EXIF tags,
 * then releases the file. File access goes through LoadImage, which keeps a FileStream and an
 * Image in fields; GetEXIFData builds an EXIFextractor over that Image on first use, and StripData
 * closes and drops all three, so a later read reopens the file. GetThumbnail always ends with
 * StripData, which is why the constructor reads everything that needs the Image before it builds
 * the histograms. RemoveGPSCoordinates and ChangeGPSCooridinate rewrite the file in place by
 * copying its pixels and tags into a new bitmap.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

using Utilities;
using Goheer.EXIF;

namespace Images
{
    public class Picture
    {
        public virtual Int32 Id { get; protected set; }

        /// <summary>
        /// Source path of the image; FileName, FileDirectory and every file read or rewrite derive
        /// from it. It stays empty until a constructor sets it.
        /// </summary>
        private String m_FilePath = String.Empty;

        public virtual string FilePath
        {
            get { return m_FilePath; }
            set { m_FilePath = value; }
        }

        /// <summary>
        /// Derived from FilePath on each read, e.g. "albums/cat.jpg" gives "cat"; the setter
        /// discards whatever it is given.
        /// </summary>
        public virtual string FileName
        { 
            get {return Path.GetFileNameWithoutExtension(m_FilePath);}
            set{}
        } 
        
        /// <summary>
        /// Derived the same way: "albums/cat.jpg" gives "albums"; assignments are ignored.
        /// </summary>
        public virtual string FileDirectory
        {

            get { return Path.GetDirectoryName(m_FilePath); }
            set{}
        }

        /// <summary>
        /// Loads the file on first read through LoadImage and keeps it, with its open stream, until
        /// StripData; an unreadable file throws from here.
        /// </summary>
        protected internal virtual Image Image
        {
            get
            {
                if (m_Image == null)
                {
                    LoadImage();
                }
                return m_Image;
            }
        }

        public virtual string CameraModel
        {
            get
            {
                String cameraModel = "Unknown Model";
                // Reading Image here loads the file if needed and leaves it loaded; only a failure
                // inside the EXIF lookup falls back to "Unknown Model".
                if (Image != null)
                {
                    try
                    {
                        cameraModel = GetEXIFData("Equip Model");
                    }
                    catch(Exception)
                    {
                        cameraModel = "Unknown Model";
                    }
                }
                return cameraModel;
            }
        }


        public virtual string GpsLatitude
        {
            get
            {
                String latitude = String.Empty;
                if (Image != null)
                {
                    try
                    {
                        // Joins the hemisphere letter and the value text exactly as GetEXIFData
                        // returns them; any exception blanks the whole string. The numeric form is
                        // kept in Latitude.
                        latitude = GetEXIFData("Gps LatitudeRef")+GetEXIFData("Gps Latitude");
                    }
                    catch (Exception)
                    {
                        latitude = String.Empty;
                    }
                }
                return latitude;
            }
        }

        public virtual string GpsLongitude
        {
            get
            {
                String longitude = String.Empty;
                if (Image != null)
                {
                    try
                    {
                        // Same as GpsLatitude, using the longitude tags.
                        longitude = GetEXIFData("Gps LongitudeRef")+GetEXIFData("Gps Longitude");
                    }
                    catch (Exception)
                    {
                        longitude = String.Empty;
                    }
                }
                return longitude;
            }
        }
        
        /// <summary>
        /// Search patterns passed to Directory.GetFiles when a directory is scanned; files with
        /// other extensions are not picked up.
        /// </summary>
        public static List<string> SupportedPictures = new List<string>{"*.jpg", "*.bmp", "*.png", "*.gif"};

        private long m_FileSize;

        public virtual long FileSize
        {
            get { return m_FileSize; }
            set { m_FileSize = value; }
        }


        /// <summary>
        /// MinValue until the path constructor fills it, from an EXIF date or else the file's last
        /// write time.
        /// </summary>
        private DateTime m_PictureShotDateTime = DateTime.MinValue;

        public virtual DateTime PictureShotDateTime
        {
            get { return m_PictureShotDateTime; }
            set { m_PictureShotDateTime = value; }
        }

        private int m_Width;

        public virtual int Width
        {
            get { return m_Width; }
            set { m_Width = value; }
        }

        private int m_Height;

        public virtual int Height
        {
            get { return m_Height; }
            set { m_Height = value; }
        }

        /// <summary>
        /// EXIF orientation values that need a mirror or a turn to show the picture upright.
        /// </summary>
        public static class OrientationValue
        {
            /// <summary>Mirrored left to right.</summary>
            public const int Horz = 2;
            /// <summary>Turned by 180 degrees.</summary>
            public const int HorzVert = 3;
            /// <summary>Mirrored top to bottom.</summary>
            public const int Vert = 4;
            /// <summary>Turned by 90 degrees.</summary>
            public const int VertHorz = 6;
            /// <summary>Turned by 270 degrees.</summary>
            public const int VertHorzRot = 8;
        }

        /// <summary>
        /// 1 is the EXIF value for an upright picture with no turn or mirror; it is kept unless the
        /// file has an Orientation tag.
        /// </summary>
        private int m_Orientation = 1;

        public virtual int Orientation
        {
            get { return m_Orientation; }
            set { m_Orientation = value; }
        }

        /// <summary>
        /// Builds a fresh thumbnail on each read, which loads and then strips the file; the Bitmap
        /// returned is a copy independent of the disposed source, and the caller must dispose it.
        /// </summary>
        public virtual Bitmap Thumbnail { get { using (var thumbnail = GetThumbnail()) return new Bitmap(thumbnail); } }


        private System.Collections.Generic.List<Rectangle> m_ObjectDetected 
            = new System.Collections.Generic.List<Rectangle>();

        /// <summary>
        /// Filled by DetectObject; the rectangles are in the coordinates of the scaled copy it
        /// analyses, not of the full picture.
        /// </summary>
        public virtual List<Rectangle> ObjectDetected
        {
            get { return m_ObjectDetected; }
            set { m_ObjectDetected = value; }
        }


        private int[] m_RedHistogram;

        public virtual int[] RedHistogram
        {
            get { return m_RedHistogram; }
            set { m_RedHistogram = value; }
        }

        /// <summary>
        /// Flattens the array for storage, e.g. {3, 0, 7} becomes "3,0,7", and the setter reverses
        /// it. A Picture made by the parameterless constructor has a null array until one is set.
        /// </summary>
        public virtual string RedHistogramForNhibernate
        {
            get 
            {
                return string.Join(",",m_RedHistogram);
            }
            set
            {
                // Each comma-separated piece must parse as an int, so an empty string or a
                // non-number throws FormatException.
                m_RedHistogram = Array.ConvertAll(value.Split(','), int.Parse);
            }
        }

        private int[] m_BlueHistogram;

        public virtual int[] BlueHistogram
        {
            get { return m_BlueHistogram; }
            set { m_BlueHistogram = value; }
        }

        /// <summary>
        /// Same comma encoding as RedHistogramForNhibernate.
        /// </summary>
        public virtual string BlueHistogramForNhibernate
        {
            get
            {
                return string.Join(",", m_BlueHistogram);
            }
            set
            {
                m_BlueHistogram = Array.ConvertAll(value.Split(','), int.Parse);
            }
        }

        private int[] m_GreenHistogram;

        public virtual int[] GreenHistogram
        {
            get { return m_GreenHistogram; }
            set { m_GreenHistogram = value; }
        }

        /// <summary>
        /// Same comma encoding as RedHistogramForNhibernate.
        /// </summary>
        public virtual string GreenHistogramForNhibernate
        {
            get
            {
                return string.Join(",", m_GreenHistogram);
            }
            set
            {
                m_GreenHistogram = Array.ConvertAll(value.Split(','), int.Parse);
            }
        }

        /// <summary>
        /// Orientation of the embedded thumbnail; the constructor copies Orientation when the file
        /// has no separate tag for it.
        /// </summary>
        private int m_ThumbnailOrientation = 1;

        public virtual int ThumbnailOrientation
        {
            get { return m_ThumbnailOrientation; }
            set { m_ThumbnailOrientation = value; }
        }

        /// <summary>
        /// Falls back to the shot time when the GPS time can't be parsed.
        /// </summary>
        private DateTime m_PictureGPSDateTime = DateTime.MinValue;

        public virtual DateTime PictureGPSDateTime
        {
            get { return m_PictureGPSDateTime; }
            set { m_PictureGPSDateTime = value; }
        }

        /// <summary>
        /// NaN marks a picture without usable coordinates; ChangeGPSCooridinate sets both this and
        /// Longitude.
        /// </summary>
        private double m_Latitude = Double.NaN;

        public virtual double Latitude
        {
            get { return m_Latitude; }
            set { m_Latitude = value; }
        }

        private double m_Longitude = Double.NaN;

        public virtual double Longitude
        {
            get { return m_Longitude; }
            set { m_Longitude = value; }
        }


        /// <summary>
        /// Returns the tag's text with NUL characters removed, since EXIF ASCII values end in a
        /// NUL, or an empty string when the key is absent. The extractor is built once over the
        /// loaded m_Image and cached until StripData, after which a new one is made on a reloaded
        /// image.
        /// </summary>
        public virtual string GetEXIFData(string key)
        {
            if (m_EXIFextractor == null)
            {
                if (m_Image == null)
                {
                    LoadImage();
                }
                m_EXIFextractor = new EXIFextractor(ref m_Image, "\n");
            }

            object value = m_EXIFextractor[key];
            if (value != null)
            {
                String str = value.ToString();
                return str.Replace("\0", string.Empty);
            }
            return string.Empty;
        }

        /// <summary>
        /// GDI+ property id that GetThumbnail looks for, so it can use an embedded thumbnail
        /// instead of scaling the full picture.
        /// </summary>
        private const int ThumbnailData = 0x501b;


        /// <summary>
        /// Longest side, in pixels, of a thumbnail sized by GetThumbnailSize.
        /// </summary>
        private const ushort MaxPixels = 128;

        // Private _methods **********************************************************

        private static Size GetThumbnailSize(Image original)
        {
            // Width and height.
            int originalWidth = original.Width;
            int originalHeight = original.Height;

            // Compute best factor to scale entire image based on larger dimension.
            double factor;
            // The longer side is scaled to MaxPixels: 4000x3000 gives a factor of 128/4000 = 0.032
            // and a 128x96 thumbnail; a square picture takes the height branch with the same
            // result.
            if (originalWidth > originalHeight)
            {
                factor = (double)MaxPixels / originalWidth;
            }
            else
            {
                factor = (double)MaxPixels / originalHeight;
            }

            // Return thumbnail size.
            factor = Math.Min(1.0, factor);
            // The factor is capped at 1 so small pictures are not enlarged (100x50 stays 100x50),
            // and each side is at least 1 pixel, so 10x5000 gives 1x128 rather than 0x128.
            return new Size((int)Math.Max(originalWidth * factor,1), 
                            (int)Math.Max(originalHeight * factor,1));
        }

        /// <summary>
        /// Returns the embedded thumbnail at its stored size when the file has one, otherwise a
        /// copy scaled by GetThumbnailSize. The finally block strips the image whatever happens, so
        /// callers get a standalone Image they must dispose, and any cached Image or extractor is
        /// gone afterwards.
        /// </summary>
        private Image GetThumbnail()
        {
            try
            {
                LoadImage();
                bool hasThumbnail = false;

                int i;
                for (i = 0; i < m_Image.PropertyIdList.Length; i++)
                {
                    if (m_Image.PropertyIdList[i] == ThumbnailData)
                    {
                        hasThumbnail = true;
                        break;
                    }
                }
                if (!hasThumbnail)
                {
                    Size thumbnailSize = GetThumbnailSize(m_Image);
                    return m_Image.GetThumbnailImage(thumbnailSize.Width,
                                                       thumbnailSize.Height,
                                                       null,
                                                       IntPtr.Zero);
                }
                else
                {
                    // The property value holds encoded image bytes; they are written to a stream
                    // and decoded from it.
                    PropertyItem pdItem = m_Image.GetPropertyItem(ThumbnailData);
                    Byte[] thumbnails = pdItem.Value;
                    // Return thumbnail image.
                    using (MemoryStream stream =
                        new MemoryStream(thumbnails.Length))
                    {
                        stream.Write(thumbnails, 0, thumbnails.Length);
                        using (Image image = Image.FromStream(stream))
                        {
                            // Copied into a new Bitmap because the decoded image depends on its
                            // stream, which is disposed on leaving these using blocks.
                            return new Bitmap(image, image.Width, image.Height);
                        }
                    }
                }
            }

            finally
            {
                StripData();
            }
        }

        /// <summary>
        /// Loaded image shared by Image, GetEXIFData, GetThumbnail and the GPS readers; null while
        /// nothing is loaded.
        /// </summary>
        private Image m_Image;

        /// <summary>
        /// Kept open for as long as m_Image exists, since an image made from a stream needs that
        /// stream for its lifetime; StripData closes it.
        /// </summary>
        private FileStream m_FileStream;
        private EXIFextractor m_EXIFextractor;

        /// <summary>
        /// Does nothing if an image is already loaded; otherwise it opens the file read-only and
        /// decodes it. On failure everything is stripped, and the error is rethrown wrapped in a
        /// message naming the path.
        /// </summary>
        public virtual void LoadImage()
        {
            // Load the image from the file.
            if (m_Image == null)
            {
                // Ensure we have no file handle open.
                if (m_FileStream != null)
                {
                    // A stream left open without an image is closed before a new one is opened, so
                    // the file is never held twice.
                    m_FileStream.Close();
                    m_FileStream = null;
                }
                try
                {
                    m_FileStream = new FileStream(m_FilePath,
                                       FileMode.Open, FileAccess.Read);
                    // Decoded without embedded colour management and without full validation of
                    // the image data.
                    m_Image = Image.FromStream(m_FileStream, false, false);
                }
                catch (Exception e)
                {
                    StripData();
                    throw new Exception("The image file : " + m_FilePath + " is invalid!", e);
                }
            }
        }

        /// to support NHibernate
        public Picture()
        {
        }

        /// <summary>
        /// Runs the path constructor, which ends with the image stripped, and then loads the file
        /// again as a Bitmap; with stripData false, that Bitmap stays in m_Image.
        /// </summary>
        public Picture(String filePath, bool stripData)
            : this(filePath)
        {
            m_Image = new Bitmap(filePath);
            if (stripData)
            {
                StripData();
            }
        }

        /// <summary>
        /// Reads the raw GPS longitude tag and negates it for the western hemisphere, e.g. 2.35
        /// with ref "W" gives -2.35. GetPropertyItem throws when the tag is missing, which the
        /// constructor turns into NaN.
        /// </summary>
        private float GetLongitude()
        {
            var propItemlong = m_Image.GetPropertyItem((int)ExifMethods.GpsLongitude);
            var longData = new GPSRational(propItemlong.Value);
            double longitude = longData.ToDouble();
            if (GetEXIFData("Gps LongitudeRef") == "W")
            {
                longitude = -longitude;
            }
            // Narrowed to float, about seven significant digits, before the caller stores it in a
            // double field.
            return (float)longitude;
        }

        /// <summary>
        /// Same as GetLongitude, but for latitude, negated for the southern hemisphere ("S").
        /// </summary>
        private float GetLatitude()
        {
            var propItemlat = m_Image.GetPropertyItem((int)ExifMethods.GpsLatitude);
            var latData = new GPSRational(propItemlat.Value);
            double latitude = latData.ToDouble();
            if (GetEXIFData("Gps LatitudeRef") == "S")
            {
                latitude = -latitude;
            }
            return (float)latitude;
        }

        /// <summary>
        /// Reads everything from the file in an order that matters: the EXIF dates, orientations,
        /// size and GPS values need the loaded image, and GetThumbnail at the end strips it.
        /// Exceptions from FileInfo, LoadImage or the orientation parse leave the constructor.
        /// </summary>
        public Picture(string filePath)
        {
            FileInfo fileInfo = new FileInfo(filePath);
            this.m_FileSize = fileInfo.Length;
            this.m_FilePath = filePath;

            // This first lookup loads the image and creates the extractor that the later lookups
            // reuse. The date falls back from DTOrig to DTDigitized, then to Date Time, and
            // finally to the file's last write time.
            String sDateShot = GetEXIFData("DTOrig"); //get picture taken time

            //No original, get digitize time
            if (sDateShot == String.Empty)
            {
                sDateShot = GetEXIFData("DTDigitized");
            }

            //No original or digitize, get normal time
            if (sDateShot == String.Empty)
            {
                sDateShot = GetEXIFData("Date Time");
            }

            //Get image original orientation
            var sOrientation = GetEXIFData("Orientation");

            if (sOrientation != String.Empty)
            {
                // Convert.ToUInt16 throws on text that isn't a number in range, and that exception
                // is not caught here.
                this.m_Orientation = Convert.ToUInt16(sOrientation);
            }

            //Get thumbnail orientation
            var sThumbnailOrientation = GetEXIFData("Thumbnail Orientation");

            if (sThumbnailOrientation != String.Empty)
            {
                this.m_ThumbnailOrientation = Convert.ToUInt16(sThumbnailOrientation);
            }
            else
            {
                this.m_ThumbnailOrientation = this.m_Orientation;
            }

            //Get file picture taken time
            if (sDateShot != String.Empty)
            {
                try
                {
                    this.m_PictureShotDateTime = DateTimeConversion.ParseDate(sDateShot);
                }
                catch (Exception)
                {
                    // A date tag that fails to parse is treated like a missing one.
                    this.m_PictureShotDateTime = fileInfo.LastWriteTime;
                }
            }
            else
            {
                this.m_PictureShotDateTime = fileInfo.LastWriteTime;
            }

            //Only load image to get width, height
            this.m_Width = (ushort)m_Image.Width;
            // These dimensions, like the GPS reads below, have to be taken before GetThumbnail,
            // whose StripData disposes m_Image.
            this.m_Height = (ushort)m_Image.Height;

            // The GPS time falls back to the shot time computed above whenever parsing throws.
            sDateShot = GetEXIFData("Gps GpsTime");
            try
            {
                this.m_PictureGPSDateTime = DateTimeConversion.ParseDate(sDateShot);
            }
            catch (Exception)
            {
                this.m_PictureGPSDateTime = this.m_PictureShotDateTime;
            }

            // A missing or unreadable tag for either coordinate sets both to NaN, so a picture
            // never keeps one coordinate without the other.
            try
            {
                this.m_Latitude = GetLatitude();
                this.m_Longitude = GetLongitude();
            }
            catch (Exception)
            {
                this.m_Latitude = Double.NaN;
                this.m_Longitude = Double.NaN;
            }

            //get histogram of the picture's thumbnail
            using(var thumbnail = GetThumbnail())
            {
                // The histograms come from the small thumbnail, not the full picture, copied into
                // a Bitmap for Histogram.GetHistogram.
                using (var image = new Bitmap(thumbnail))
                {
                    Histogram.GetHistogram(image, 
                                    out m_RedHistogram, out m_GreenHistogram, out m_BlueHistogram);
                }
            }
        }

        //Remove image data to free memory
        public virtual void StripData()
        {
            // Releases the file handle and the decoded image; the next Image, GetEXIFData or
            // LoadImage call reopens the file. Calling it again does nothing further.
            if (m_FileStream != null)
            {
                m_FileStream.Close();
                m_FileStream = null;
            }

            if (m_Image != null)
            {
                m_Image.Dispose();
                m_Image = null;
            }

            // The extractor belongs to the disposed image, so it is dropped too.
            if (m_EXIFextractor != null)
            {
                m_EXIFextractor = null;
            }
        }

        /// <summary>
        /// Detects the object.
        /// </summary>
        public virtual void DetectObject(int scaledImageSize)
        {
            // Works from a fresh load of FilePath, independent of m_Image, and releases it at the
            // end.
            using (var image = new Bitmap(FilePath))
            {
                // Compute factor to fit the entire image into the requested size.
                float factor = Math.Min((float)scaledImageSize / image.Width,
                                        (float)scaledImageSize / image.Height);

                // Fits the picture inside a scaledImageSize square while keeping its aspect ratio:
                // 4000x3000 with size 400 gives a factor of min(0.1, 0.133) = 0.1 and a 400x300
                // copy. Unlike thumbnails, smaller pictures are enlarged.
                int width = (int)Math.Max(image.Width * factor, 1f);
                int height = (int)Math.Max(image.Height * factor, 1f);
                using (var smallImage = new Bitmap(width, height))
                {
                    using (var g = Graphics.FromImage(smallImage))
                    {
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                        g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;

                        g.DrawImage(image, new Rectangle(0, 0, width, height));

                        // The rectangles refer to smallImage; mapping them onto the full picture
                        // means dividing by the same factor.
                        m_ObjectDetected = ImageProcessing.DetectFacesOpenCV(smallImage, 1.2f);
                    }
                }
            }
        }

        //Remove GPS coordinate
        public virtual void RemoveGPSCoordinates()
        {
            // Image.FromFile holds the file until it is disposed, which happens below before
            // saving to the same path.
            Image originalImage = Image.FromFile(FilePath);
            var imageFormat = originalImage.RawFormat;

            // The pixels are redrawn into a new bitmap and the tags copied across, so the file is
            // re-encoded in its original format.
            using (Bitmap image = new Bitmap(originalImage.Width, originalImage.Height))
            {
                using (var g = Graphics.FromImage(image))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;

                    g.DrawImage(originalImage,
                        new Rectangle(0, 0, originalImage.Width, originalImage.Height));
                }
                foreach (PropertyItem p in originalImage.PropertyItems)
                {
                    // In the EXIF GPS set, tag ids 1 to 4 are the latitude ref, latitude,
                    // longitude ref and longitude. Only these are left out; other GPS tags, such
                    // as the time, are copied unchanged.
                    if (p.Id < 1 || p.Id > 4)
                    {
                        image.SetPropertyItem(p);
                    }
                }
                originalImage.Dispose();
                image.Save(FilePath, imageFormat);
            }
            // Drops any cached image or extractor, since they described the file before it was
            // rewritten.
            StripData();
        }

        // Changing the GPS Coordinates
        public virtual void ChangeGPSCooridinate(double dLat, double dLong)
        {
            Image originalImage = Image.FromFile(FilePath);
            // The extractor is bound to originalImage, whose property items are copied into the
            // saved bitmap below.
            m_EXIFextractor = new EXIFextractor(ref originalImage, "\n");

            // Magnitude and hemisphere are stored apart: the rational gets the absolute value and
            // the ref tag carries the sign.
            GPSRational GPSLongRat = new GPSRational(Math.Abs(dLong));
            GPSRational GPSLatRat = new GPSRational(Math.Abs(dLat));

            byte[] longitudeBytes = GPSLongRat.ToBytes();
            byte[] latitudeBytes = GPSLatRat.ToBytes();

            // Only a strictly positive value gives "N": -33.9 writes "S" with 33.9, and 0 also
            // writes "S". The trailing NUL ends the EXIF ASCII value.
            if (dLat > 0)
            {
                m_EXIFextractor.setTag((int)ExifMethods.GpsLatitudeRef, "N\0");
            }
            else
            {
                m_EXIFextractor.setTag((int)ExifMethods.GpsLatitudeRef, "S\0");
            }
            // Written as a Rational tag whose length is the byte count returned by ToBytes.
            m_EXIFextractor.setTag((int)ExifMethods.GpsLatitude, latitudeBytes.Length,
                            (short)PropertyTagType.Rational, latitudeBytes);
            // Same rule for longitude: positive gives "E", while zero or negative gives "W".
            if (dLong > 0)
            {
                 m_EXIFextractor.setTag((int)ExifMethods.GpsLongitudeRef, "E\0");
            }
            else
            {
                m_EXIFextractor.setTag((int)ExifMethods.GpsLongitudeRef, "W\0");
            }
            m_EXIFextractor.setTag((int)ExifMethods.GpsLongitude, longitudeBytes.Length,
                                    (short)PropertyTagType.Rational, longitudeBytes);

            var imageFormat = originalImage.RawFormat;
            using (var image = new Bitmap(originalImage.Width, originalImage.Height))
            {
                using (var g = Graphics.FromImage(image))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;

                    g.DrawImage(originalImage,
                        new Rectangle(0, 0, originalImage.Width, originalImage.Height));
                }
                // Unlike RemoveGPSCoordinates, every tag is copied, including the ones just set.
                foreach (PropertyItem p in originalImage.PropertyItems)
                {
                    image.SetPropertyItem(p);
                }
                // Disposed before Save because FromFile keeps the file locked.
                originalImage.Dispose();
                image.Save(FilePath, imageFormat);
            }
            // The fields keep the full double values passed in, not values read back from the
            // file.
            m_Longitude = dLong;
            m_Latitude = dLat;
            // Clears the extractor set above, together with any cached image.
            StripData();

        }
    }
}
