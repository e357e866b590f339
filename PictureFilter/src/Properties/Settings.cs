/*
 * Exposes the program's user-scoped settings as typed, read-only properties over one shared,
 * synchronized instance; until a value is saved, each property returns the default given in its
 * attribute.
 */
namespace PictureFilter.Properties
{
    using System.Configuration;

    /// <summary>
    /// The user's settings, read and saved through PictureFilterOptions. User-scoped, so Save()
    /// keeps them between runs.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Created once, when the class is first used. Synchronized wraps it so that reads and
        /// saves from several threads are serialized; the cast is needed because Synchronized
        /// returns a base type.
        /// </summary>
        private static readonly Settings m_Default = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Gets the settings shared by the whole program.
        /// </summary>
        public static Settings Default
        {
            get { return m_Default; }
        }

        /// <summary>
        /// UserScopedSetting keeps the value per user. DefaultSettingValue holds its text form,
        /// converted to double (here 0.9) while no saved value exists.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0.9")]
        public double HistogramSimilarityRatio
        {
            // The indexer returns the stored value as object, so the cast must name exactly this
            // property's type; any other type throws InvalidCastException.
            get { return (double)this["HistogramSimilarityRatio"]; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0.5")]
        public double ResizeRatio
        {
            get { return (double)this["ResizeRatio"]; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string HaarObjectDetectorFile
        {
            get { return (string)this["HaarObjectDetectorFile"]; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("256")]
        public int ScaledImageSize
        {
            get { return (int)this["ScaledImageSize"]; }
        }

        /// <summary>
        /// The four format flags each default to the text "True", which is converted to bool.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool Jpg
        {
            get { return (bool)this["Jpg"]; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool Png
        {
            get { return (bool)this["Png"]; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool Bmp
        {
            get { return (bool)this["Bmp"]; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool Gif
        {
            get { return (bool)this["Gif"]; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool ReadSubDirectory
        {
            get { return (bool)this["ReadSubDirectory"]; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool SkipDirectoriesWithoutAccess
        {
            get { return (bool)this["SkipDirectoriesWithoutAccess"]; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("20")]
        public int MaxSimilarPictures
        {
            get { return (int)this["MaxSimilarPictures"]; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Directories
        {
            // The key string must match the property name exactly, or the indexer finds no such
            // setting and throws.
            get { return (string)this["Directories"]; }
        }
    }
}
