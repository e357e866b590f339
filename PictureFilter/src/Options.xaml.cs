namespace PictureFilter
{
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for Options.xaml
    /// </summary>
    public partial class Options : Window
    {
        /// <summary>
        /// The filter options.
        /// </summary>
        private PictureFilterOptions m_FilterOptions = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="Options" /> class.
        /// </summary>
        /// <param name="optionList">The option list.</param>
        public Options(PictureFilterOptions optionList)
        {
            InitializeComponent();

            // The options are pushed into the controls only on Loaded, and m_FilterOptions is set
            // before them. Until then every handler sees null and ignores events. That includes
            // the ValueChanged a slider raises in InitializeComponent when its Value is coerced up
            // to Minimum, which would otherwise overwrite saved settings.
            this.Loaded += delegate
            {
                m_FilterOptions = optionList;
                // Settings hold fractions and the sliders show percent, e.g. 0.85 becomes 85. A
                // stored ResizeRatio outside 0.01 to 1.0 is coerced by the slider, and the coerced
                // value is written back through the handler.
                Resize.Value = (optionList.ResizeRatio) * 100;
                HistogramSimilarityRatio.Value = (optionList.HistogramSimilarityRatio) * 100;

                // An empty path means the default face detector. Only the file name is shown, not
                // the full path.
                if (!string.IsNullOrEmpty(optionList.HaarObjectDetectorFile))
                    ObjectDetector.Text = System.IO.Path.GetFileName(optionList.HaarObjectDetectorFile);
                else
                    ObjectDetector.Text = "Default face detector";

                // Setting each control here fires its handler, which writes the same value back
                // and saves settings again.
                ScaledImageSize.Value = optionList.ScaledImageSize;
                ReadJpg.IsChecked = optionList.ReadJpg;
                ReadGif.IsChecked = optionList.ReadGif;
                ReadBmp.IsChecked = optionList.ReadBmp;
                ReadPng.IsChecked = optionList.ReadPng;

                ReadSubDirectory.IsChecked = optionList.ReadSubDirectory;
                SkipDirectoriesWithoutAccess.IsChecked = optionList.SkipDirectoriesWithoutAccess;

                // This slider snaps to whole ticks, so the handler's int cast loses nothing.
                MaxSimilarPictures.Value = optionList.MaxSimilarPictures;
            };
        }

        /// <summary>
        /// Histograms the similarity ratio value changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void HistogramSimilarityRatioValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // A slider value of 85 is stored as 0.85. The property setter also clamps the value to
            // the range 0.6 to 1.0.
            if (m_FilterOptions != null)
                m_FilterOptions.HistogramSimilarityRatio = e.NewValue / 100.0;
        }

        /// <summary>
        /// Resizes the ratio_ value changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void ResizeRatio_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // A slider value of 50 is stored as a ResizeRatio of 0.5.
            if (m_FilterOptions != null)
                m_FilterOptions.ResizeRatio = e.NewValue / 100.0f;
        }

        /// <summary>
        /// Objects the detector browse button_ click.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs" /> instance containing the event data.</param>
        private void ObjectDetectorBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // This is a no-op before Loaded, because there are no options to update yet.
            if (m_FilterOptions != null)
            {
                using (System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog())
                {
                    dlg.CheckPathExists = true;
                    dlg.Filter = "Haar cascade file|*.xml";

                    // The dialog opens in the folder of the current cascade file, with that file
                    // preselected.
                    if (!string.IsNullOrEmpty(m_FilterOptions.HaarObjectDetectorFile))
                    {
                        dlg.InitialDirectory = System.IO.Path.GetDirectoryName(m_FilterOptions.HaarObjectDetectorFile);
                        dlg.FileName = m_FilterOptions.HaarObjectDetectorFile;
                    }
                    else
                    {
                        // With no file chosen yet, the dialog starts in the "ObjectDetector"
                        // folder beside the executable. Location can be empty, and then
                        // InitialDirectory is left unset.
                        string assemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                        if (!string.IsNullOrEmpty(assemblyPath))
                            dlg.InitialDirectory = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(assemblyPath), "ObjectDetector");

                        dlg.FileName = string.Empty;
                    }

                    // Cancelling leaves the stored detector and the displayed name unchanged.
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // The property setter also passes the path to Utilities.ImageProcessing
                        // before saving.
                        m_FilterOptions.HaarObjectDetectorFile = dlg.FileName;
                        ObjectDetector.Text = System.IO.Path.GetFileName(m_FilterOptions.HaarObjectDetectorFile);
                    }
                }
            }
        }

        /// <summary>
        /// Scaleds the image size_ value changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void ScaledImageSize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider snaps to whole values from 16 to 256.
            if (m_FilterOptions != null)
                m_FilterOptions.ScaledImageSize = (int)e.NewValue;
        }

        /// <summary>
        /// Readjpgs the checked.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void ReadJpg_Checked(object sender, RoutedEventArgs e)
        {
            // All checkbox handlers follow the same pattern. Setting IsChecked on Loaded raises
            // Checked or Unchecked, which rewrites the stored value.
            if (m_FilterOptions != null)
                m_FilterOptions.ReadJpg = true;
        }

        /// <summary>
        /// Readjpgs the unchecked.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void ReadJpg_Unchecked(object sender, RoutedEventArgs e)
        {
            if (m_FilterOptions != null)
                m_FilterOptions.ReadJpg = false;
        }

        /// <summary>
        /// Readbmps the checked.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void ReadBmp_Checked(object sender, RoutedEventArgs e)
        {
            if (m_FilterOptions != null)
                m_FilterOptions.ReadBmp = true;
        }

        /// <summary>
        /// Readbmps the unchecked.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void ReadBmp_Unchecked(object sender, RoutedEventArgs e)
        {
            if (m_FilterOptions != null)
                m_FilterOptions.ReadBmp = false;
        }

        /// <summary>
        /// Readpngs the checked.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void ReadPng_Checked(object sender, RoutedEventArgs e)
        {
            if (m_FilterOptions != null)
                m_FilterOptions.ReadPng = true;
        }

        /// <summary>
        /// Readpngs the unchecked.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void ReadPng_Unchecked(object sender, RoutedEventArgs e)
        {
            if (m_FilterOptions != null)
                m_FilterOptions.ReadPng = false;
        }

        /// <summary>
        /// Readgifs the checked.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void ReadGif_Checked(object sender, RoutedEventArgs e)
        {
            if (m_FilterOptions != null)
                m_FilterOptions.ReadGif = true;
        }

        /// <summary>
        /// Readgifs the unchecked.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void ReadGif_Unchecked(object sender, RoutedEventArgs e)
        {
            if (m_FilterOptions != null)
                m_FilterOptions.ReadGif = false;
        }

        /// <summary>
        /// Readings the sub directory_ checked.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void ReadSubDirectory_Checked(object sender, RoutedEventArgs e)
        {
            if (m_FilterOptions != null)
                m_FilterOptions.ReadSubDirectory = true;
        }

        /// <summary>
        /// Readings the sub directory_ unchecked.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void ReadSubDirectory_Unchecked(object sender, RoutedEventArgs e)
        {
            if (m_FilterOptions != null)
                m_FilterOptions.ReadSubDirectory = false;
        }

        /// <summary>
        /// Skips the directories without access_ checked.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void SkipDirectoriesWithoutAccess_Checked(object sender, RoutedEventArgs e)
        {
            if (m_FilterOptions != null)
                m_FilterOptions.SkipDirectoriesWithoutAccess = true;
        }

        /// <summary>
        /// Skips the directories without access_ unchecked.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void SkipDirectoriesWithoutAccess_Unchecked(object sender, RoutedEventArgs e)
        {
            if (m_FilterOptions != null)
                m_FilterOptions.SkipDirectoriesWithoutAccess = false;
        }

        /// <summary>
        /// Checks for update click.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void CheckForUpdateClick(object sender, RoutedEventArgs e)
        {
            // Any exception is reported as a connection problem. That covers the version lookup
            // and the download.
            try
            {
                // The latest version is read once and compared with the running version. An equal
                // or older value counts as up to date.
                System.Version latestVersion = Utilities.GlobalVersion.LatestPictureFilterVersion;
                if (latestVersion > Utilities.GlobalVersion.CurrentPictureFilterVersion)
                {
                    if (MessageBox.Show("The latest version PictureFilter is " + latestVersion + ". Do you want to download?",
                        "New version of PictureFilter is available on SourceForge.",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // This runs inside the try, so a failed download also shows the warning.
                        Utilities.GlobalVersion.DownloadLatestVersion();
                    }
                }
                else
                    MessageBox.Show("You are using the latest PictureFilter.",
                        "No new version is available.",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

            }
            catch (System.Exception)
            {
                MessageBox.Show("Connection problem, Checking for update was not successful.\n Please try later!",
                    "Check For Update failed.",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Handles the ValueChanged event of the MaxSimilarPictures control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedPropertyChangedEventArgs{Double}"/> instance containing the event data.</param>
        private void MaxSimilarPicturesValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if(m_FilterOptions != null)
                m_FilterOptions.MaxSimilarPictures = (int)e.NewValue;

        }
    }
}
