namespace PictureFilter
{
    using System;
    using System.IO;
    using System.Windows.Media.Imaging;

    using Images;

    /// <summary>
    /// This class forms a bridge between the user interface class and
    /// the picture class, so that we don't have any semblance of GUI code
    /// in the picture class
    /// </summary>
    public class PictureGUI
    {
        /// <summary>
        /// Wraps a Picture for display. GPS edits stay in this object until ApplyGPSChanges writes
        /// them.
        /// </summary>
        private readonly Picture m_Picture = null;

        private readonly int m_Width;

        private readonly int m_Height;
        private bool m_GPSModified;

        /// <summary>
        /// Gets the thumbnail bitmap source.
        /// </summary>
        /// <value>The thumbnail bitmap source.</value>
        public BitmapSource ThumbnailBitmapSource
        {
            get
            {
                // The thumbnail is disposed after use, once Utility.Convert has re-encoded it.
                using (var thumbnail = m_Picture.Thumbnail)
                {
                    BitmapSource retval = null;
                    if (thumbnail != null)
                    {
                        retval = Utility.Convert(thumbnail);
                    }
                    else
                    {
                        // With no embedded thumbnail, the file is decoded to fit m_Width by
                        // m_Height with its aspect ratio kept, and each side is at least 1 pixel.
                        // For example, 4000x3000 into 200x200 gives a scale of 0.05 and 200x150.
                        var scale = Math.Min((float)m_Width / m_Picture.Width, (float)m_Height / m_Picture.Height);

                        retval = Utility.CreateImageSource(m_Picture.FilePath,
                            (int)Math.Max(m_Picture.Width * scale, 1),
                            (int)Math.Max(m_Picture.Height * scale, 1));
                    }

                    return retval;
                }
            }
        }

        /// <summary>
        /// Gets the bitmap source.
        /// </summary>
        /// <value>The bitmap source.</value>
        public BitmapSource BitmapSource
        {
            get
            {
                // Same fit-to-box scaling as the thumbnail fallback, always decoded from the file.
                var scale = Math.Min((float)m_Width / m_Picture.Width, (float)m_Height / m_Picture.Height);

                return Utility.CreateImageSource(m_Picture.FilePath,
                    (int)Math.Max(m_Picture.Width * scale, 1),
                    (int)Math.Max(m_Picture.Height * scale, 1));
            }
        }

        /// <summary>
        /// Gets the picture.
        /// </summary>
        /// <value>The picture.</value>
        public Picture Picture
        {
            get
            {
                return m_Picture;
            }
        }

        /// <summary>
        /// Gets the path of this instance.
        /// </summary>
        /// <value>The path of this instance.</value>
        public string FilePath
        {
            get
            {
                return m_Picture.FilePath;
            }
        }

        /// <summary>
        /// Gets the name of this instance.
        /// </summary>
        /// <value>The name of this instance.</value>
        public string FileName
        {
            get
            {
                return m_Picture.FileName;
            }
        }

        /// <summary>
        /// Gets the size of this file.
        /// </summary>
        /// <value>The size of the file.</value>
        public string FileSize
        {
            get
            {
                return IntToBytesExtension.ToBytes(m_Picture.FileSize);
            }
        }

        public string ShotDateInString
        {
            get
            {
                var dateTime = m_Picture.PictureShotDateTime;
                // "MMMM" gives the full month name, e.g. "March/05/21".
                return dateTime.Date.ToString("MMMM/dd/yy");
            }
        }

        /// <summary>
        /// Gets the shot date time.
        /// </summary>
        /// <value>The shot date time.</value>
        public string ShotDateTimeInString
        {
            get
            {
                return m_Picture.PictureShotDateTime.ToString("MM/dd/yyyy HH:mm:ss");
            }
        }

        public string GPSDateTimeInString
        {
            get
            {
                // DateTime.MinValue means the picture has no GPS time.
                if (m_Picture.PictureGPSDateTime != DateTime.MinValue)
                    return m_Picture.PictureGPSDateTime.ToString("MM/dd/yyyy HH:mm:ss");

                return "N.A";
            }
        }

        /// <summary>
        /// -1 mirrors horizontally. The thumbnail's orientation is read separately from the main
        /// image's.
        /// </summary>
        public int ScaleX(bool thumbnail = false)
        {
            var orientation = thumbnail ? m_Picture.ThumbnailOrientation : m_Picture.Orientation;
            return orientation == Picture.OrientationValue.Horz ? -1 : 1;
        }

        /// <summary>
        /// Gets the scale X.
        /// </summary>
        /// <value>The scale X.</value>
        public int ThumbnailScaleX
        {
            get
            {
                return this.ScaleX(true);
            }
        }

        public int ScaleY(bool thumbnail = false)
        {
            var orientation = thumbnail ? m_Picture.ThumbnailOrientation : m_Picture.Orientation;
            return orientation == Picture.OrientationValue.Vert ? -1 : 1;
        }
        
        /// <summary>
        /// Gets the scale Y.
        /// </summary>
        /// <value>The scale Y.</value>
        public int ThumbnailScaleY
        {
            get
            {
                return this.ScaleY(true);
            }
        }

        /// <summary>
        /// Orientations not listed here get no rotation.
        /// </summary>
        public double Angle(bool thumbnail = false)
        {
            var orientation = thumbnail ? m_Picture.ThumbnailOrientation : m_Picture.Orientation;
            double retval = 0;
            switch (orientation)
            {
                case Picture.OrientationValue.HorzVert:
                    retval = 180;
                    break;
                case Picture.OrientationValue.VertHorz:
                    retval = 90;
                    break;
                case Picture.OrientationValue.VertHorzRot:
                    retval = 270;
                    break;
                default:
                    break;
            }

            return retval;
        }
        
        /// <summary>
        /// Gets the angle.
        /// </summary>
        /// <value>The angle.</value>
        public double ThumbnailAngle
        {
            get
            {
                return this.Angle(true);
            }
        }

        /// <summary>
        /// NaN means there is no coordinate.
        /// </summary>
        private double m_Longitude = double.NaN;
        private double m_Latitude = double.NaN;

        public double Longitude 
        { 
            get 
            { 
                return m_Longitude; 
            } 

            set
            {
                // Only .JPG and .TIF accept edits, compared case-insensitively, so ".jpeg" does
                // not. For other files the value is dropped and the modified flag is left
                // unchanged.
                if (Path.GetExtension(m_Picture.FilePath).ToUpper() == ".JPG" ||
                    Path.GetExtension(m_Picture.FilePath).ToUpper() == ".TIF")
                {
                    this.m_Longitude = value;
                    m_GPSModified = true;
                }
            }
        }

        public double Latitude 
        { 
            get 
            { 
                return m_Latitude; 
            }

            set
            {
                if (Path.GetExtension(m_Picture.FilePath).ToUpper() == ".JPG" ||
                    Path.GetExtension(m_Picture.FilePath).ToUpper() == ".TIF")
                {
                    m_Latitude = value;
                    m_GPSModified = true;
                }
            }
        }
        
        public bool GPSModified
        {
            get
            {
                return this.m_GPSModified;
            }
        }
        /// <summary>
        /// Rows with unsaved GPS edits are highlighted.
        /// </summary>
        public string BackGroundColor
        {
            get
            {
                return GPSModified ? "GreenYellow" : "Transparent";
            }
        }
        public void ApplyGPSChanges()
        {
            if (GPSModified)
            {
                // If either coordinate is NaN, all GPS data is removed rather than writing only
                // half a position.
                if (double.IsNaN(this.m_Longitude) || double.IsNaN(this.m_Latitude))
                {
                    m_Picture.RemoveGPSCoordinates();
                }
                else
                {
                    m_Picture.ChangeGPSCooridinate(this.m_Latitude, this.m_Longitude);
                }
                // The flag is cleared only after the write returns. A throwing write leaves the
                // edit pending.
                m_GPSModified = false;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PictureGUI"/> class.
        /// </summary>
        /// <param name="picture">The picture.</param>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        public PictureGUI(Picture picture, int width, int height)
        {
            this.m_Picture = picture;
            this.m_Width = width;
            this.m_Height = height;
            // Edits start from the coordinates already stored in the picture.
            this.m_Longitude = picture.Longitude;
            this.m_Latitude = picture.Latitude;
            m_GPSModified = false;
        }
    }
}
