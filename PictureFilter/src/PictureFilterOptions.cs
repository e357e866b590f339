namespace PictureFilter
{
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Compute options
    /// </summary>
    public class PictureFilterOptions
    {

        /// <summary>
        /// Every option reads and writes Properties.Settings.Default directly, and every setter
        /// saves at once. Each slider step therefore persists to disk. The getter casts require
        /// each setting to hold the declared type.
        /// </summary>
        public double HistogramSimilarityRatio
        {
            get
            {
                return (double)Properties.Settings.Default["HistogramSimilarityRatio"];
            }
            set
            {
                // Clamped to the range 0.6 to 1.0, which matches the 60 to 100 slider. For
                // example, 1.2 is stored as 1.0 and 0.5 as 0.6.
                double val = value;
                if (val > 1.0)
                    val = 1.0;
                else if (val < 0.6)
                    val = 0.6;

                Properties.Settings.Default["HistogramSimilarityRatio"] = val;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Gets or sets the resize ratio.
        /// </summary>
        /// <value>The resize ratio.</value>
        public double ResizeRatio
        {
            get
            {
                return (double)Properties.Settings.Default["ResizeRatio"];
            }
            set
            {
                // Stored as given, with no range check.
                Properties.Settings.Default["ResizeRatio"] = value;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Gets or sets the haar object detector path.
        /// </summary>
        /// <value>The haar object detector path.</value>
        public string HaarObjectDetectorFile
        {
            get
            {
                return (string)Properties.Settings.Default["HaarObjectDetectorFile"];
            }
            set
            {
                // The path goes to Utilities.ImageProcessing before it is persisted, so both see
                // the same value. An empty value means the default detector.
                Utilities.ImageProcessing.HaarCascadeFile = value;
                Properties.Settings.Default["HaarObjectDetectorFile"] = value;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Gets or sets the default width and height of scaled image.
        /// </summary>
        /// <value>The width and height of the scaled image.</value>
        public int ScaledImageSize
        {
            get
            {
                return (int)Properties.Settings.Default["ScaledImageSize"];
            }
            set
            {
                Properties.Settings.Default["ScaledImageSize"] = value;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [read JPG].
        /// </summary>
        /// <value><c>true</c> if [read JPG]; otherwise, <c>false</c>.</value>
        public bool ReadJpg
        {
            get
            {
                return (bool)Properties.Settings.Default["Jpg"];
            }
            set
            {
                Properties.Settings.Default["Jpg"] = value;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [read PNG].
        /// </summary>
        /// <value><c>true</c> if [read PNG]; otherwise, <c>false</c>.</value>
        public bool ReadPng
        {
            get
            {
                return (bool)Properties.Settings.Default["Png"];
            }
            set
            {
                Properties.Settings.Default["Png"] = value;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [read BMP].
        /// </summary>
        /// <value><c>true</c> if [read BMP]; otherwise, <c>false</c>.</value>
        public bool ReadBmp
        {
            get
            {
                return (bool)Properties.Settings.Default["Bmp"];
            }
            set
            {
                Properties.Settings.Default["Bmp"] = value;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [read GIF].
        /// </summary>
        /// <value><c>true</c> if [read GIF]; otherwise, <c>false</c>.</value>
        public bool ReadGif
        {
            get
            {
                return (bool)Properties.Settings.Default["Gif"];
            }
            set
            {
                Properties.Settings.Default["Gif"] = value;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// A new list of file masks is built on every call, in the order jpg, bmp, png, gif. It is
        /// empty when every type is unchecked.
        /// </summary>
        public List<string> SupportedPictures
        {
            get
            {
                List<string> mask = new List<string>();
                if (this.ReadJpg)
                    mask.Add("*.jpg");
                if (this.ReadBmp)
                    mask.Add("*.bmp");
                if (this.ReadPng)
                    mask.Add("*.png");
                if (this.ReadGif)
                    mask.Add("*.gif");

                return mask;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [read sub directory].
        /// </summary>
        /// <value><c>true</c> if [read sub directory]; otherwise, <c>false</c>.</value>
        public bool ReadSubDirectory
        {
            get
            {
                return (bool)Properties.Settings.Default["ReadSubDirectory"];
            }
            set
            {
                Properties.Settings.Default["ReadSubDirectory"] = value;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [skip directories without access].
        /// </summary>
        /// <value><c>true</c> if [skip directories without access]; otherwise, <c>false</c>.</value>
        public bool SkipDirectoriesWithoutAccess
        {
            get
            {
                return (bool)Properties.Settings.Default["SkipDirectoriesWithoutAccess"];
            }
            set
            {
                Properties.Settings.Default["SkipDirectoriesWithoutAccess"] = value;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Gets or sets the max similar pictures.
        /// </summary>
        /// <value>The max similar pictures.</value>
        public int MaxSimilarPictures
        {
            get
            {
                return (int)Properties.Settings.Default["MaxSimilarPictures"];
            }
            set
            {
                Properties.Settings.Default["MaxSimilarPictures"] = value;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Gets or sets the directories.
        /// </summary>
        /// <value>The directories.</value>
        public string Directories
        {
            get
            {
                // All directories are kept as a single string setting.
                return (string)Properties.Settings.Default["Directories"];
            }
            set
            {
                Properties.Settings.Default["Directories"] = value;
                Properties.Settings.Default.Save();
            }
        }
    }
}
