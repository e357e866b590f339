/*
 * Runs the main window of a picture browser. It asks a presenter to load folders of pictures,
 * shows them in a sortable list and in a tree grouped by shot date, and displays a chosen picture
 * beside a list of pictures judged similar to it. Button clicks start below-normal worker threads
 * that call the presenter. The presenter answers through events whose handlers move onto the GUI
 * thread with the Dispatcher before they touch the bound collections and controls. Choosing a
 * picture sets it as current in the presenter and then starts a similar-picture search, whose
 * matches arrive through OnSimilarPictureAdded.
 */
namespace PictureFilter
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;

    using Images;

    using PictureFilterPresenter;

    using Utilities;

    using Point = System.Windows.Point;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region PictureSortingMethod enum
        /// <summary>
        /// Sort orders offered in the PictureSorting drop-down. The combo box holds each member's
        /// ToString() name, and SortingPictures compares the selected string against those names,
        /// so renaming a member changes both the text shown and what is matched.
        /// </summary>
        private enum PictureSortingMethod
        {
            /// <summary>
            /// Orders pictures by PictureShotDateTime, newest first.
            /// </summary>
            SortByTime,

            /// <summary>
            /// Orders pictures by FileSize, largest first.
            /// </summary>
            SortByFileSize,

            /// <summary>
            /// Orders pictures by FileName with an ordinal, case-sensitive comparison.
            /// </summary>
            SortByFileName,

            /// <summary>
            /// Runs object detection on every loaded picture after a confirmation box, then orders
            /// pictures by the number of detected objects, most first.
            /// </summary>
            SortByObjectDetected
        }
        #endregion

        #region Fields

        /// <summary>
        /// Holds the picture repository and runs loading, searching and detection. Its events are
        /// the main way pictures reach the collections below.
        /// </summary>
        private readonly PictureFilterPresenter m_PictureFilterPresenter;

        /// <summary>
        /// Backs ImageFileList. A WPF list bound to an ObservableCollection expects change
        /// notifications on the GUI thread, so every handler that edits it first checks
        /// Dispatcher.CheckAccess or queues the edit with BeginInvoke.
        /// </summary>
        private readonly ObservableCollection<PictureGUI> m_Pictures;

        /// <summary>
        /// Backs the SimilarImages list. It is filled one picture at a time through
        /// OnSimilarPictureAdded and emptied by OnCleanSimilarPictures or by clearing the current
        /// picture.
        /// </summary>
        private readonly ObservableCollection<PictureGUI> m_SimilarPictures;

        /// <summary>
        /// Key/value metadata of the current picture. OnSetCurrentPicture refills it, and the same
        /// live instance is handed to MetaDataDialog.
        /// </summary>
        private readonly ObservableCollection<MetaDataPair> m_ImageMetaData;

        /// <summary>
        /// Key/value metadata of the current similar picture, kept the same way by
        /// OnSetCurrentSimilarPicture.
        /// </summary>
        private readonly ObservableCollection<MetaDataPair> m_SimilarImageMetaData;

        /// <summary>
        /// Taken around changes to m_Pictures together with m_Date and the tree view when they are
        /// added, removed, sorted or cleared, so the three are updated as one unit.
        /// </summary>
        private readonly object m_PicturesLock;
                       
        /// <summary>
        /// Taken around every add, remove and clear of m_SimilarPictures in the presenter event
        /// handlers.
        /// </summary>
        private readonly object m_SimilarPicturesLock;

        /// <summary>
        /// Held while OnSetCurrentPicture replaces the main image and its metadata.
        /// </summary>
        private readonly object m_ImageControlCurrentPictureLock;

        /// <summary>
        /// Held while OnSetCurrentSimilarPicture replaces the similar image. The queued branch of
        /// OnProcessing also takes it.
        /// </summary>
        private readonly object m_ImageControlSimilarPictureLock;

        /// <summary>
        /// Serializes the progress bar updates and the failure message boxes, which both write to
        /// ProgressBar.
        /// </summary>
        private readonly object m_ProgressLock;

        /// <summary>
        /// Width available to each image control: the tab control's width, truncated to an int. It
        /// is recomputed on Loaded and SizeChanged.
        /// </summary>
        private int m_ImageControlWidth;

        /// <summary>
        /// Height available to each image control: the tab control's height minus the
        /// SelectedPicture element. PrepareImageSourceForImageControl swaps it with the width for
        /// rotated pictures.
        /// </summary>
        private int m_ImageControlHeight;

        /// <summary>
        /// Maps a shot date with its time part removed to the tree item that groups that day's
        /// thumbnails. Whether a date is present decides whether AddPictureToImageViews creates a
        /// new group or adds to an old one.
        /// </summary>
        private readonly Dictionary<DateTime, TreeViewItem> m_Date;

        /// <summary>
        /// User settings. Each action reads them when it runs rather than caching them, and the
        /// same instance is passed to the Options dialog.
        /// </summary>
        private PictureFilterOptions m_Options;

        /// <summary>
        /// Maps each text shown in SimilarPictureSearchCondition to a time window in seconds, for
        /// example "Taken in (+/-) 5mins" to 300. The selected text is used as the lookup key, so
        /// the shown text and the keys must match exactly.
        /// </summary>
        private readonly Dictionary<string, int> m_PictureSearchTimingCondition;
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindow"/> class.
        /// </summary>
        public MainWindow()
        {
            // The collections and locks are created before InitializeComponent, so they already
            // exist if XAML-wired handlers fire while the controls are being set up below.
            this.m_PictureFilterPresenter = new PictureFilterPresenter();
            this.m_Pictures = new ObservableCollection<PictureGUI>();
            this.m_SimilarPictures = new ObservableCollection<PictureGUI>();
            this.m_ImageMetaData = new ObservableCollection<MetaDataPair>();
            this.m_SimilarImageMetaData = new ObservableCollection<MetaDataPair>();
            this.m_PicturesLock = new object();
            this.m_SimilarPicturesLock = new object();
            this.m_ImageControlCurrentPictureLock = new object();
            this.m_ImageControlSimilarPictureLock = new object();
            this.m_ProgressLock = new object();
            this.m_Date = new Dictionary<DateTime, TreeViewItem>();
            this.m_Options = new PictureFilterOptions();
            this.m_PictureSearchTimingCondition = new Dictionary<string, int>();

            // Creates the named XAML controls. Every control access below depends on this call
            // having run first.
            this.InitializeComponent();

            // Apply settings to the underlying image processing dll.

            ImageProcessing.HaarCascadeFile = this.m_Options.HaarObjectDetectorFile;

            // Initialize the timing condition field with some values.

            this.m_PictureSearchTimingCondition["Taken in (+/-) 15secs"] = 15;
            // Each window is stored in seconds; the minute and hour entries are written as
            // products, for example 30 * 60 = 1800 for thirty minutes.
            this.m_PictureSearchTimingCondition["Taken in (+/-) 30secs"] = 30;
            this.m_PictureSearchTimingCondition["Taken in (+/-) 5mins"] = 5 * 60;
            this.m_PictureSearchTimingCondition["Taken in (+/-) 10mins"] = 10 * 60;
            this.m_PictureSearchTimingCondition["Taken in (+/-) 30mins"] = 30 * 60;
            this.m_PictureSearchTimingCondition["Taken in (+/-) 1hour"] = 60 * 60;
            this.m_PictureSearchTimingCondition["Taken in (+/-) 6hours"] = 6 * 60 * 60;
            this.m_PictureSearchTimingCondition["Taken in (+/-) 12hours"] = 12 * 60 * 60;

            // The keys become the combo items, so FindTheSimilarPictures can use the selected item
            // directly as a dictionary key.
            foreach (var condition in this.m_PictureSearchTimingCondition.Keys)
            {
                this.SimilarPictureSearchCondition.Items.Add(condition);    
            }

            // The default must be one of the keys added above. FindTheSimilarPictures indexes the
            // dictionary with the selected item, and a value that is not a key would throw
            // KeyNotFoundException.
            this.SimilarPictureSearchCondition.SelectedItem = "Taken in (+/-) 15secs";
            // The time window applies only to the SimilarPictureInDateTime search.
            // SimilarPicturesSelectionChanged and OnProcessing turn it on just for that choice.
            this.SimilarPictureSearchCondition.IsEnabled = false;

            // Bind the GUI to the picture collections.

            this.SimilarImages.ItemsSource = this.m_SimilarPictures;
            // Because of these bindings, adding, removing or clearing items in the collections
            // updates the lists on screen without any manual refresh.
            this.ImageFileList.ItemsSource = this.m_Pictures;

            // Picture Sorting Setup.

            this.PictureSorting.Items.Add(PictureSortingMethod.SortByFileName.ToString());
            // Items are stored as plain strings, so SortingPictures casts SelectedItem to string
            // before comparing it.
            this.PictureSorting.Items.Add(PictureSortingMethod.SortByFileSize.ToString());
            this.PictureSorting.Items.Add(PictureSortingMethod.SortByTime.ToString());
            this.PictureSorting.Items.Add(PictureSortingMethod.SortByObjectDetected.ToString());

            // Time order is the starting sort. It is also where SortingPictures falls back when
            // object detection is cancelled.
            this.PictureSorting.SelectedItem = PictureSortingMethod.SortByTime.ToString();

            // Setup the drop down list for picture similarity search.

            this.SimilarPictures.Items.Add(FindSimilarPictures.Diabled.ToString());
            // These strings are also what FindTheSimilarPictures passes to the presenter's
            // SearchSimilarPictures, so the presenter receives the enum name as text.
            this.SimilarPictures.Items.Add(FindSimilarPictures.SimilarPicturesInFileSize.ToString());
            this.SimilarPictures.Items.Add(FindSimilarPictures.SimilarPicturesInFileName.ToString());
            this.SimilarPictures.Items.Add(FindSimilarPictures.SimilarPictureInDateTime.ToString());
            this.SimilarPictures.Items.Add(FindSimilarPictures.SimilarPictureInHistogram.ToString());
            this.SimilarPictures.Items.Add(FindSimilarPictures.PicturesInTheSameFolder.ToString());

            // Histogram similarity is the starting method. FindTheSimilarPictures handles it
            // inside the window instead of passing it to the presenter.
            this.SimilarPictures.SelectedItem = FindSimilarPictures.SimilarPictureInHistogram.ToString();

            // Asynchronous event handling from the presenter.

            this.m_PictureFilterPresenter.PictureAdded += this.OnPicturesAdded;
            // The presenter may raise these events from worker threads. Each handler either runs
            // its work directly when already on the GUI thread or queues it with
            // Dispatcher.BeginInvoke.
            this.m_PictureFilterPresenter.PictureRemoved += this.OnPictureRemoved;
            this.m_PictureFilterPresenter.SetTheCurrentPicture += this.OnSetCurrentPicture;
            this.m_PictureFilterPresenter.SetTheCurrentSimilarPicture += this.OnSetCurrentSimilarPicture;
            this.m_PictureFilterPresenter.SimilarPictureAdded += this.OnSimilarPictureAdded;
            this.m_PictureFilterPresenter.SimilarPictureRemoved += this.OnSimilarPictureRemoved;
            this.m_PictureFilterPresenter.CleanSimilarPictures += this.OnCleanSimilarPictures;
            this.m_PictureFilterPresenter.CleanPictures += this.OnCleanPictures;
            this.m_PictureFilterPresenter.ReportProgress += this.OnProgressReport;
            this.m_PictureFilterPresenter.Failure += this.OnFailure;
            this.m_PictureFilterPresenter.ProcessIsBusy += this.OnProcessing;

            // Resize the image controls along with the window.

            this.Loaded += (sender, e) =>
            {
                // Before layout, ActualWidth and ActualHeight are zero, so the first real size is
                // read on Loaded. For example, an 800x600 tab control with a 40-pixel-high
                // SelectedPicture gives each image control 800x560.
                this.m_ImageControlWidth = (int)this.ImageTabControl.ActualWidth;
                this.m_ImageControlHeight = (int)(this.ImageTabControl.ActualHeight - this.SelectedPicture.ActualHeight);

                this.ImageControl.Width = this.m_ImageControlWidth;
                this.ImageControl.Height = this.m_ImageControlHeight;

                this.SimilarImageControl.Width = this.m_ImageControlWidth;
                this.SimilarImageControl.Height = this.m_ImageControlHeight;
            };

            // Repeats the Loaded calculation whenever the window is resized, so new pictures are
            // decoded at the current size. A picture already shown keeps the size it was decoded
            // at until it is shown again.
            this.SizeChanged += (sender, e) =>
            {
                this.m_ImageControlWidth = (int)this.ImageTabControl.ActualWidth;
                this.m_ImageControlHeight = (int)(this.ImageTabControl.ActualHeight - this.SelectedPicture.ActualHeight);

                this.ImageControl.Width = this.m_ImageControlWidth;
                this.ImageControl.Height = this.m_ImageControlHeight;

                this.SimilarImageControl.Width = this.m_ImageControlWidth;
                this.SimilarImageControl.Height = this.m_ImageControlHeight;
            };
        }
        #endregion

        #region Access to Main Window Fields

        /// <summary>
        /// Gets the similar pictures list.
        /// </summary>
        public ObservableCollection<PictureGUI> SimilarPicturesList
        {
            // Returns the live collection rather than a copy, so callers see later changes and
            // anything they change shows in the SimilarImages list.
            get
            {
                return this.m_SimilarPictures;
            }
        }

        /// <summary>
        /// Gets the loaded pictures list.
        /// </summary>
        public ObservableCollection<PictureGUI> LoadedPicturesList
        {
            // Returns the live collection bound to ImageFileList; GeoTagButtonClick passes the
            // same collection to the GeoTagging dialog.
            get
            {
                return this.m_Pictures;
            }
        }

        /// <summary>
        /// Gets or sets the current image.
        /// </summary>
        private string CurrentImage
        {
            get
            {
                // The presenter holds the current path and the window keeps no copy, so each read
                // asks the presenter again.
                return this.m_PictureFilterPresenter.GetCurrentPicture();
            }

            set
            {
                // Only the presenter is updated here. The image control changes when the presenter
                // raises SetTheCurrentPicture, which OnSetCurrentPicture handles.
                this.m_PictureFilterPresenter.SetCurrentPicture(value);
            }
        }

        /// <summary>
        /// Gets or sets the current similar image.
        /// </summary>
        private string CurrentSimilarImage
        {
            get
            {
                // Read back from the presenter each time. The delete, save and open-folder menu
                // items act on this path.
                return this.m_PictureFilterPresenter.GetCurrentSimilarPicture();
            }

            set
            {
                // FindTheSimilarPictures assigns string.Empty to drop the current similar picture
                // before a new search fills the list.
                this.m_PictureFilterPresenter.SetCurrentSimilarPicture(value);
            }
        }

        /// <summary>
        /// Builds a new list on each read, a snapshot of the model pictures in the current display
        /// order. This is what the presenter receives for object detection, copying and resizing.
        /// </summary>
        private IList<Picture> Pictures
        {
            get
            {
                IList<Picture> retVal = new List<Picture>();
                foreach (PictureGUI picture in this.m_Pictures)
                {
                    retVal.Add(picture.Picture);
                }

                return retVal;
            }
        }

        #endregion

        #region Remove Picture Methods

        /// <summary>
        /// Matches by FilePath rather than by reference, because the event's Picture need not be
        /// the object held by the PictureGUI. Only the first match is removed and false is returned
        /// when none matches. Returning straight from the loop matters: Remove would change the
        /// collection under the running foreach, and the next step of the enumerator would throw.
        /// </summary>
        private bool RemovePicture(Picture picture)
        {
            foreach (PictureGUI pic in this.m_Pictures)
            {
                if (pic.Picture.FilePath == picture.FilePath)
                {
                    return this.m_Pictures.Remove(pic);
                }
            }

            return false;
        }
        #endregion

        #region Populate the File and Picture Lists
        /// <summary>
        /// Reload directory event.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The event args.
        /// </param>
        private void OnReloadButtonClick(object sender, RoutedEventArgs e)
        {
            // Runs on a below-normal worker so the window keeps responding while the repository
            // loads; pictures appear one by one through PictureAdded. The sort call at the end
            // runs off the GUI thread, so PictureSortingSelectionChanged queues the sort on the
            // Dispatcher.
            ThreadStart ts = () =>
            {
                this.m_PictureFilterPresenter.SetSearchDirectory(this.m_Options.Directories);
                this.m_PictureFilterPresenter.LoadPictureRepository();

                this.PictureSortingSelectionChanged(this, null);
            };

            new Thread(ts)
            {
                Priority = ThreadPriority.BelowNormal
            }.Start();
        }

        /// <summary>
        /// Open Directory event.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The event args.
        /// </param>
        private void OpenDirectoryButtonClick(object sender, RoutedEventArgs e)
        {
            // The Windows Forms folder dialog is disposed by the using block whether or not the
            // user picks a folder.
            using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                fbd.Description = "Add a folder which contains images";
                fbd.ShowNewFolderButton = false;
                // The dialog opens at the user's Pictures folder.
                fbd.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

                if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Resets the bar before the new load starts reporting progress through
                    // OnProgressReport.
                    this.ProgressBar.Value = 0;
                    // AddPictureDirectory takes a list, so the single chosen folder is wrapped in
                    // one. m_Options.Directories is overwritten with just this folder, which later
                    // reloads use through OnReloadButtonClick.
                    List<string> datapaths = new List<string> { fbd.SelectedPath };
                    this.m_Options.Directories = fbd.SelectedPath;

                    // ThreadStart inside a closure knows the address of the method being
                    // called, so it can't be predefined.

                    ThreadStart ts = () =>
                    {
                        // The option values are read on the worker when it runs, not at the moment
                        // of the click.
                        this.m_PictureFilterPresenter.AddPictureDirectory(
                            datapaths, 
                            this.m_Options.SupportedPictures, 
                            this.m_Options.ReadSubDirectory,
                            this.m_Options.SkipDirectoriesWithoutAccess);

                            // Re-sorts once the directory has been added, so the new pictures
                            // follow the chosen order.
                            this.PictureSortingSelectionChanged(this, null);
                    };

                    new Thread(ts)
                    {
                        Priority = ThreadPriority.BelowNormal
                    }.Start();
                }
            }
        }

        private void RefreshButtonClick(object sender, RoutedEventArgs e)
        {
            // Unlike OnReloadButtonClick, this does not pass m_Options.Directories to the
            // presenter. It only gives ReloadDirectories the current file options.
            this.ProgressBar.Value = 0;

            ThreadStart ts = () =>
            {
                this.m_PictureFilterPresenter.ReloadDirectories(
                    this.m_Options.SupportedPictures,
                    this.m_Options.ReadSubDirectory,
                    this.m_Options.SkipDirectoriesWithoutAccess);

                // Re-sorts after the refresh, in the same way as the other loaders.
                this.PictureSortingSelectionChanged(this, null);
            };

            new Thread(ts)
            {
                Priority = ThreadPriority.BelowNormal
            }.Start();
        }

        /// <summary>
        /// Runs on the GUI thread, because SearchSimilarPictures queues it there. A null picture
        /// does nothing. The histogram choice is computed here; every other method is delegated to
        /// the presenter.
        /// </summary>
        private void FindTheSimilarPictures(Picture pic)
        {
            if (pic != null)
            {
                // Drops the current similar picture in the presenter so that no stale match is
                // left selected while new results arrive.
                this.CurrentSimilarImage = string.Empty;

                // Tab 0 holds the current picture; SimilarImagesSelectionChanged switches to tab 1
                // when a match is chosen.
                this.ImageTabControl.SelectedIndex = 0;

                // Any choice other than the histogram search is passed to the presenter as its enum
                // name string.
                if ((string)this.SimilarPictures.SelectedItem != FindSimilarPictures.SimilarPictureInHistogram.ToString())
                {
                    // The time window is looked up for every presenter search, not only the
                    // date-time one. For example, the default selection passes 15 seconds. The
                    // options are read here, at the moment of the search.
                    this.m_PictureFilterPresenter.SearchSimilarPictures(
                        pic, 
                        (string)this.SimilarPictures.SelectedItem, 
                        this.m_PictureSearchTimingCondition[(string)this.SimilarPictureSearchCondition.SelectedItem],
                        this.m_Options.HistogramSimilarityRatio,
                        this.m_Options.MaxSimilarPictures);
                }
                else
                {
                    // Empties both the presenter's list and the GUI list, so the count checks
                    // below start from zero.
                    this.m_PictureFilterPresenter.SimilarPictures.Clear();
                    this.OnCleanSimilarPictures(this, new EventArgs());

                    // The option values are copied once into locals, so every parallel worker uses
                    // the same threshold and limit.
                    double ratio = this.m_Options.HistogramSimilarityRatio;
                    int max = this.m_Options.MaxSimilarPictures;

                    // A new lock object is made for each search, so it only serializes the workers
                    // of this one Parallel.ForEach. Parallel.ForEach returns only after every
                    // picture has been compared, so the GUI thread waits for the whole scan.
                    object similarPicturesLock = new object();

                    // This branch handles the SimilarPictureInHistogram choice. It runs a
                    // histogram-only scan here instead of the presenter search, using the current
                    // option values that were copied into locals above.
                    System.Threading.Tasks.Parallel.ForEach(this.m_Pictures, picture =>
                        {
                            // Skips the selected picture itself by comparing paths, and stops
                            // doing histogram work once max matches are in. The count here is read
                            // outside the lock, so it only saves work; the real limit is enforced
                            // inside the lock.
                            if (picture.FilePath != pic.FilePath && this.m_PictureFilterPresenter.SimilarPictures.Count < max)
                            {
                                // Blue, green and red are compared in that order, and each must
                                // score above ratio. A failing channel skips the rest; for
                                // example, with ratio 0.9 a blue score of 0.85 ends the check for
                                // that picture without computing green or red.
                                var bluehist = Histogram.CompareHistogram(pic.BlueHistogram, picture.Picture.BlueHistogram);
                                if (bluehist > ratio)
                                {
                                    var greenhist = Histogram.CompareHistogram(pic.GreenHistogram, picture.Picture.GreenHistogram);
                                    if (greenhist > ratio)
                                    {
                                        var redhist = Histogram.CompareHistogram(pic.RedHistogram, picture.Picture.RedHistogram);
                                        if (redhist > ratio)
                                        {
                                            // Parallel.ForEach runs the body on several threads at
                                            // once. The lock makes each add to the shared
                                            // presenter list, and its matching GUI event, happen
                                            // one at a time.
                                            // The count is checked again inside the lock, so
                                            // matches found together never pass max.
                                            lock (similarPicturesLock)
                                            {
                                                if (this.m_PictureFilterPresenter.SimilarPictures.Count < max)
                                                {
                                                    this.m_PictureFilterPresenter.SimilarPictures.Add(picture.Picture);
                                                    // OnSimilarPictureAdded only starts a thread that
                                                    // queues the GUI-list add, so this worker never
                                                    // edits the bound collection itself. The adds can
                                                    // reach the list in a different order from the
                                                    // matches.
                                                    OnSimilarPictureAdded(this, new PictureModificationEvent(picture.Picture));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        });
                }
            }
        }

        /// <summary>
        /// The worker thread only queues the real work back onto the GUI thread, where the picture
        /// lookup and FindTheSimilarPictures run. The caller returns before the search starts.
        /// </summary>
        private void SearchSimilarPictures(string filename)
        {
            // ThreadStart inside a closure knows the address of the method being
            // called, so it can't be predefined.

            ThreadStart ts = delegate()
            {
                Action resetImageControls = () =>
                {
                    // The path is resolved to the presenter's Picture when the queued action runs;
                    // a null result makes FindTheSimilarPictures do nothing.
                    var selectedPicture = this.m_PictureFilterPresenter.GetPicture(filename);

                    this.FindTheSimilarPictures(selectedPicture);
                };

                // Make sure any action performed (including images) on the
                // control are performed on the thread that created the control,
                // this is the primary GUI thread.

                this.Dispatcher.BeginInvoke(resetImageControls);
            };

            new Thread(ts)
            {
                Priority = ThreadPriority.BelowNormal
            }.Start();
        }

        /// <summary>
        /// Clicking an entry in the list goes through SetCurrentPicture, the same path a tree
        /// thumbnail click takes.
        /// </summary>
        private void ImageFileListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.ImageFileList.SelectedItem != null)
            {
                this.SetCurrentPicture(((PictureGUI)this.ImageFileList.SelectedItem).FilePath);
            }
        }

        /// <summary>
        /// Callback for ActionDialog, which passes back the list with the user's IsSelected marks.
        /// Every marked path is first removed from the presenter, and only then are the files
        /// deleted. The return value is the number of File.Delete calls made; for example, 3 marked
        /// out of 5 returns 3. If a File.Delete throws, the later marked files stay on disk and no
        /// count is returned.
        /// </summary>
        private int DeletePictures(IList<SelectAndFileName> selectAndFileNames)
        {
            int retVal = 0;

            foreach (SelectAndFileName file in selectAndFileNames)
            {
                if (file.IsSelected)
                {
                    this.m_PictureFilterPresenter.RemovePicture(file.Filename);
                }
            }

            foreach (SelectAndFileName file in selectAndFileNames)
            {
                if (file.IsSelected)
                {
                    File.Delete(file.Filename);
                    retVal++;
                }
            }

            return retVal;
        }

        private void RemovePicturesClick(object sender, RoutedEventArgs e)
        {
            // Nothing happens when there is no current picture.
            IList<SelectAndFileName> files = new List<SelectAndFileName>();

            if (!string.IsNullOrEmpty(this.CurrentImage))
            {
                // Every entry starts unmarked: the current picture first, then each similar
                // picture. The user marks the files to delete in the dialog.
                files.Add(new SelectAndFileName(false, this.CurrentImage));

                // SimilarImages.ItemsSource is m_SimilarPictures, so this lists exactly the
                // matches now shown.
                foreach (PictureGUI file in this.SimilarImages.ItemsSource)
                {
                    files.Add(new SelectAndFileName(false, file.FilePath));
                }

                ActionDialog actionWindow = new ActionDialog(
                    files,
                    "Remove Pictures",
                    "Remove These Pictures!", this.DeletePictures);

                actionWindow.ShowDialog();                
            }
        }

        private void RemovePictureClick(object sender, RoutedEventArgs e)
        {
            IList<SelectAndFileName> file = new List<SelectAndFileName>();

            if (!string.IsNullOrEmpty(this.CurrentImage))
            {
                // A single entry, already marked, so the dialog's button deletes the current
                // picture unless the user unmarks it.
                file.Add(new SelectAndFileName(true, this.CurrentImage));

                ActionDialog actionWindow = new ActionDialog(
                    file,
                    "Remove Picture", 
                    "Delete", this.DeletePictures);

                actionWindow.ShowDialog();
            }
        }

        private void RemoveSimilarPictureClick(object sender, RoutedEventArgs e)
        {
            IList<SelectAndFileName> file = new List<SelectAndFileName>();

            if (!string.IsNullOrEmpty(this.CurrentSimilarImage))
            {
                // Works like RemovePictureClick, but for the current similar picture.
                file.Add(new SelectAndFileName(true, this.CurrentSimilarImage));

                ActionDialog actionWindow = new ActionDialog(
                    file,
                    "Remove Picture",
                    "Delete",
                    this.DeletePictures);

                actionWindow.ShowDialog();
            }
        }

        /// <summary>
        /// Nothing happens when the selection is cleared, for example while the similar list is
        /// being emptied.
        /// </summary>
        private void SimilarImagesSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.SimilarImages.SelectedItem != null)
            {
                // ThreadStart inside a closure knows the address of the method being
                // called, so it can't be predefined.

                ThreadStart ts = () =>
                    {
                        Action resetImageControls = () =>
                        {
                            // The selection is read when the queued action runs on the GUI thread,
                            // not when the worker starts.
                            string file = ((PictureGUI)this.SimilarImages.SelectedItem).FilePath;

                            // Setting the path through the presenter leads to
                            // OnSetCurrentSimilarPicture, which fills SimilarImageControl.
                            this.CurrentSimilarImage = file;

                            // Switches to the similar-picture tab so the chosen match is visible
                            // at once.
                            this.ImageTabControl.SelectedIndex = 1;
                        };

                        // Make sure any action performed (including images) on the
                        // control are performed on the thread that created the control,
                        // this is the primary GUI thread.

                        this.Dispatcher.BeginInvoke(resetImageControls);
                    };

                new Thread(ts)
                {
                    Priority = ThreadPriority.BelowNormal
                }.Start();
            }
        }
        #endregion

        #region Sorting Pictures within Picture List

        /// <summary>
        /// Runs on the GUI thread under m_PicturesLock. Each branch copies the list, sorts the
        /// copy, then clears and refills m_Pictures, so the bound list sees a reset followed by one
        /// add per picture. List.Sort is not stable, so pictures with equal keys may swap places
        /// between sorts.
        /// </summary>
        private void SortingPictures()
        {
            lock (this.m_PicturesLock)
            {
                if ((string)this.PictureSorting.SelectedItem == PictureSortingMethod.SortByFileName.ToString())
                {
                    var fileNameSortedList = new List<PictureGUI>(this.m_Pictures);
                    // Ordinal comparison uses character codes, so "Zoo.jpg" sorts before
                    // "apple.jpg" because 'Z' is 90 and 'a' is 97.
                    fileNameSortedList.Sort((p1, p2) => string.CompareOrdinal(p1.Picture.FileName, p2.Picture.FileName));
                    this.m_Pictures.Clear();
                    foreach (var picture in fileNameSortedList)
                    {
                        this.m_Pictures.Add(picture);
                    }
                }
                else if ((string)this.PictureSorting.SelectedItem == PictureSortingMethod.SortByFileSize.ToString())
                {
                    var fileSizeSortedList = new List<PictureGUI>(this.m_Pictures);
                    // The negated comparison puts the largest files first; sizes 10, 300 and 50
                    // become 300, 50, 10.
                    fileSizeSortedList.Sort((p1, p2) => -p1.Picture.FileSize.CompareTo(p2.Picture.FileSize));
                    this.m_Pictures.Clear();
                    foreach (var picture in fileSizeSortedList)
                    {
                        this.m_Pictures.Add(picture);
                    }
                }
                else if ((string)this.PictureSorting.SelectedItem == PictureSortingMethod.SortByTime.ToString())
                {
                    var timeSortedList = new List<PictureGUI>(this.m_Pictures);
                    // The negated comparison puts the newest shot first.
                    timeSortedList.Sort((p1, p2) => -p1.Picture.PictureShotDateTime.CompareTo(p2.Picture.PictureShotDateTime));
                    this.m_Pictures.Clear();
                    foreach (var picture in timeSortedList)
                    {
                        this.m_Pictures.Add(picture);
                    }
                }
                else if ((string)this.PictureSorting.SelectedItem == PictureSortingMethod.SortByObjectDetected.ToString())
                {
                    // Detection can be slow, so it runs only after the user accepts this modal
                    // box.
                    var result = System.Windows.MessageBox.Show(
                       "Warning : Object detection on all images can take a long time.\nClick Ok to continue and Cancel to sort by time.",
                       "Continue object detection?",
                       System.Windows.MessageBoxButton.OKCancel,
                       System.Windows.MessageBoxImage.Warning);

                    if (result == System.Windows.MessageBoxResult.OK)
                    {
                        // ThreadStart inside a closure knows the address of the method being
                        // called, so it can't be predefined.

                        ThreadStart ts = () =>
                            {
                                // Detection runs on a worker over the snapshot from Pictures. The
                                // re-ordering is then queued back onto the GUI thread, because it
                                // edits the bound collection.
                                this.m_PictureFilterPresenter.DetectObjectsInPictures(this.Pictures, this.m_Options.ScaledImageSize);

                                this.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        var objectCountSortedList = new List<PictureGUI>(this.m_Pictures);
                                        // Sorts on the ObjectDetected counts present when this
                                        // queued action runs, most objects first.
                                        objectCountSortedList.Sort((p1, p2) => -p1.Picture.ObjectDetected.Count.CompareTo(p2.Picture.ObjectDetected.Count));
                                        this.m_Pictures.Clear();
                                        foreach (var picture in objectCountSortedList)
                                        {
                                            this.m_Pictures.Add(picture);
                                        }
                                    }));
                            };

                        new Thread(ts)
                        {
                            Priority = ThreadPriority.BelowNormal
                        }.Start();
                    }
                    else
                    {
                        // Cancel switches the selection back to time order, so the combo shows a
                        // sort that can run without detection.
                        this.PictureSorting.SelectedItem = PictureSortingMethod.SortByTime.ToString();
                    }
                }
                else
                {
                    // Reached when SelectedItem matches none of the four names, including when
                    // nothing is selected.
                    throw new Exception("Unknown sorting method!");
                }
            }
        }

        /// <summary>
        /// Sort the picture by time, filename or size.
        /// </summary>
        /// <param name="sender">
        /// The object of interest which triggered this event.
        /// </param>
        /// <param name="e">
        /// The event arguments.
        /// </param>
        private void PictureSortingSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Worker threads call this with null arguments after loading; neither argument is
            // used, so the null is harmless.
            if (this.Dispatcher.CheckAccess())
            {
                this.SortingPictures();
            }
            else
            {
                // Sorting on the GUI thread to prevent accessing the collection in different threads at the same time.
                this.Dispatcher.BeginInvoke(new Action(this.SortingPictures));
            }
        }
        #endregion

        #region Similar Pictures Sorting & Search Method Selection Methods

        /// <summary>
        /// Changing the search method re-runs the search for the current picture right away.
        /// </summary>
        private void SimilarPicturesSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The timing condition list only makes sense for the date-time search, so it is
            // enabled just for that choice.
            if (
                (string)this.SimilarPictures.SelectedItem == 
                FindSimilarPictures.SimilarPictureInDateTime.ToString())
            {
                this.SimilarPictureSearchCondition.IsEnabled = true;
            }
            else
            {
                this.SimilarPictureSearchCondition.IsEnabled = false;
            }

            // Skips the search when there is no current picture or its file no longer exists on
            // disk.
            if (!string.IsNullOrEmpty(this.CurrentImage) && File.Exists(this.CurrentImage))
            {
                this.SearchSimilarPictures(this.CurrentImage);
            }
        }
        #endregion

        #region Set Current Picture/Similar Picture methods

        /// <summary>
        /// Empty paths and paths no longer on disk are ignored. Otherwise the presenter's current
        /// picture is set first, and the similar search then reads that same value back.
        /// </summary>
        private void SetCurrentPicture(string FilePath)
        {
            if (!string.IsNullOrEmpty(FilePath) && File.Exists(FilePath))
            {
                this.CurrentImage = FilePath;

                this.SearchSimilarPictures(this.CurrentImage);
            }
        }
        #endregion

        #region Presenter event handling
        /// <summary>
        /// Called for each picture the presenter loads, usually from a worker thread, so the add is
        /// normally queued on the Dispatcher.
        /// </summary>
        private void OnPicturesAdded(object sender, PictureModificationEvent e)
        {
            if (this.Dispatcher.CheckAccess())
            {
                this.AddPictureToImageViews(e);
            }
            else
            {
                Action resetImageControls = () =>
                {
                    this.AddPictureToImageViews(e);
                };

                this.Dispatcher.BeginInvoke(resetImageControls);
            }
        }

        /// <summary>
        /// Loads tree thumbnails on demand. When an Image becomes visible, for example because its
        /// date group is expanded, its Source is looked up by the path held in ToolTip. When it is
        /// hidden, Source is dropped, so only visible thumbnails hold bitmaps. The loop keeps
        /// scanning after a match, so with duplicate paths the last match wins.
        /// </summary>
        private void ImageVisible(object sender, DependencyPropertyChangedEventArgs e)
        {
            var image = (Image)sender;

            if (image.IsVisible)
            {
                if (image.Source == null)
                {
                    foreach (PictureGUI pictureGui in this.m_Pictures)
                    {
                        if (pictureGui.FilePath == (string)image.ToolTip)
                        {
                            image.Source = pictureGui.ThumbnailBitmapSource;
                        }
                    }
                }
            }
            else
            {
                image.Source = null;
            }
        }

        /// <summary>
        /// Picture added event callback.
        /// </summary>
        /// <param name="e">
        /// The event information.
        /// </param>
        private void AddPictureToImageViews(PictureModificationEvent e)
        {
            // Each picture goes into m_Pictures and under its shot date in the tree. A new date
            // creates a group, placed so that groups stay newest first. A known date adds a
            // thumbnail and refreshes the count in that group's header.
            lock (this.m_PicturesLock)
            {
                // The PictureGUI thumbnail size uses ImageFileList's width for both dimensions.
                var pictureGui = new PictureGUI(e.Picture, (int)this.ImageFileList.Width, (int)this.ImageFileList.Width);
                this.m_Pictures.Add(pictureGui);

                // The key is the date with its time part removed, so two shots from the same day
                // share one group.
                if (!this.m_Date.Keys.Contains(e.Picture.PictureShotDateTime.Date))
                {
                    // ToolTip holds the bare date text, which the insertion loop parses back. The
                    // header starts at "(1)" because the new group holds one image.
                    var treeViewItem = new TreeViewItem
                    {
                        ToolTip = e.Picture.PictureShotDateTime.Date.ToShortDateString(),
                        Header = e.Picture.PictureShotDateTime.Date.ToShortDateString() + "(1)"
                    };

                    // RenderTransformOrigin at (0.5, 0.5) makes the scale and rotation below pivot
                    // on the image's centre instead of its corner.
                    var image = new Image
                    {
                        Width = 100,
                        Height = 100,
                        Stretch = Stretch.Uniform,
                        ToolTip = pictureGui.FilePath,
                        RenderTransformOrigin = new System.Windows.Point(0.5, 0.5)
                    };

                    // Applies PictureGUI's thumbnail scale, then its rotation, so the thumbnail
                    // appears in the orientation PictureGUI computed.
                    var transformGroup = new TransformGroup();
                    transformGroup.Children.Add(new ScaleTransform(pictureGui.ThumbnailScaleX, pictureGui.ThumbnailScaleY));
                    transformGroup.Children.Add(new RotateTransform(pictureGui.ThumbnailAngle));
                    image.RenderTransform = transformGroup;

                    // Source is left empty here; ImageVisible fills it only once the thumbnail is
                    // shown.
                    image.IsVisibleChanged += this.ImageVisible;

                    treeViewItem.Items.Add(image);

                    var treeViewItemAdded = false;

                    // Inserts the new group before the first group with an older date, which keeps
                    // the groups in descending order. For example, with groups for day 5 and day
                    // 2, a new day 4 is not greater than day 5 at i = 0, but it is greater than
                    // day 2 at i = 1, so it is inserted at index 1.
                    for (var i = 0; i < this.ImageTreeViewList.Items.Count; ++i)
                    {
                        var item = (TreeViewItem)this.ImageTreeViewList.Items[i];
                        // The date text was written with ToShortDateString and is parsed back with
                        // Convert.ToDateTime, both under the current culture.
                        var currentDate = Convert.ToDateTime(item.ToolTip.ToString());

                        if (e.Picture.PictureShotDateTime.Date > currentDate)
                        {
                            this.ImageTreeViewList.Items.Insert(i, treeViewItem);
                            treeViewItemAdded = true;
                            break;
                        }
                    }

                    // No existing group is older, so the new group goes to the end.
                    if (!treeViewItemAdded)
                    {
                        this.ImageTreeViewList.Items.Add(treeViewItem);
                    }

                    // The date is registered only after the group is placed in the tree, so later
                    // pictures from the same day add to this item.
                    this.m_Date.Add(e.Picture.PictureShotDateTime.Date, treeViewItem);
                }
                else
                {
                    var image = new Image
                    {
                        Width = 100,
                        Height = 100,
                        Stretch = Stretch.Uniform,
                        ToolTip = pictureGui.FilePath,
                        RenderTransformOrigin = new System.Windows.Point(0.5, 0.5)
                    };

                    var transformGroup = new TransformGroup();
                    transformGroup.Children.Add(new ScaleTransform(pictureGui.ThumbnailScaleX, pictureGui.ThumbnailScaleY));
                    transformGroup.Children.Add(new RotateTransform(pictureGui.ThumbnailAngle));
                    image.RenderTransform = transformGroup;

                    image.IsVisibleChanged += this.ImageVisible;

                    this.m_Date[e.Picture.PictureShotDateTime.Date].Items.Add(image);
                    // The header is rebuilt from the stored date text and the new item count; for
                    // example, a group with 2 images that gets a third shows "(3)".
                    this.m_Date[e.Picture.PictureShotDateTime.Date].Header = this.m_Date[e.Picture.PictureShotDateTime.Date].ToolTip + "(" + this.m_Date[e.Picture.PictureShotDateTime.Date].Items.Count + ")";
                }
            }
        }

        /// <summary>
        /// Progress reporting event callback.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The event info.
        /// </param>
        private void OnProgressReport(object sender, ProgressReportEvent e)
        {
            // Maximum is reset to TotalSteps on every report, so different processes can reuse one
            // bar. For example, FinishedSteps 30 of TotalSteps 120 fills a quarter, and the
            // tooltip reads the process name followed by "30/120".
            if (this.Dispatcher.CheckAccess())
            {
                lock (this.m_ProgressLock)
                {
                    this.ProgressBar.Minimum = 0;
                    this.ProgressBar.Maximum = e.TotalSteps;
                    this.ProgressBar.Value = e.FinishedSteps;
                    this.ProgressBar.ToolTip = e.Process + " " + e.FinishedSteps + "/" + e.TotalSteps;
                }
            }
            else
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    lock (this.m_ProgressLock)
                    {
                        this.ProgressBar.Minimum = 0;
                        this.ProgressBar.Maximum = e.TotalSteps;
                        this.ProgressBar.Value = e.FinishedSteps;
                        this.ProgressBar.ToolTip = e.Process + " " + e.FinishedSteps + "/" + e.TotalSteps;
                    }
                }));
            }
        }

        /// <summary>
        /// Picture removed event callback.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The event information.
        /// </param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Cannot catch ES exceptions.")]
        private void OnPictureRemoved(object sender, PictureModificationEvent e)
        {
            // Holds m_PicturesLock on the calling thread, and the removal takes it again. Monitor
            // locks are re-entrant, so the nested lock on the GUI thread does not block. Off the
            // GUI thread, the removal is only queued, and the outer lock is released once it has
            // been queued.
            lock (this.m_PicturesLock)
            {
                if (this.Dispatcher.CheckAccess())
                {
                    lock (this.m_PicturesLock)
                    {
                        this.RemovePicture(e.Picture);
                    }
                }
                else
                {
                    this.Dispatcher.BeginInvoke(
                        DispatcherPriority.Normal, 
                        (ThreadStart)delegate
                        {
                            lock (this.m_PicturesLock)
                            {
                                this.RemovePicture(e.Picture);
                            }
                        });
                }
            }
        }

        /// <summary>
        /// Similar picture added event callback.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The event information.
        /// </param>
        private void OnSimilarPictureAdded(object sender, PictureModificationEvent e)
        {
            // ThreadStart inside a closure knows the address of the method being
            // called, so it can't be predefined.

            ThreadStart ts = delegate()
            {
                // Moves the work twice: a new worker thread queues an action on the Dispatcher,
                // and that action queues another delegate, which finally adds to m_SimilarPictures
                // on the GUI thread. Each call starts its own thread, so several adds may reach
                // the list in a different order from the calls.
                Action resetImageControls = delegate()
                {
                    // An event without a picture adds nothing.
                    if (e.Picture != null)
                    {
                        this.Dispatcher.BeginInvoke(
                            DispatcherPriority.Normal, 
                            (ThreadStart)delegate()
                            {
                                lock (this.m_SimilarPicturesLock)
                                {
                                    // The thumbnail is sized from SimilarImages' width for both
                                    // dimensions.
                                    this.m_SimilarPictures.Add(
                                        new PictureGUI(e.Picture, (int)this.SimilarImages.Width, (int)this.SimilarImages.Width));
                                }
                            });
                    }
                };

                this.Dispatcher.BeginInvoke(resetImageControls);
            };

            new Thread(ts)
            {
                Priority = ThreadPriority.BelowNormal
            }.Start();
        }

        private void OnSimilarPictureRemoved(object sender, PictureModificationEvent e)
        {
            if (e.Picture != null)
            {
                if (this.Dispatcher.CheckAccess())
                {
                    lock (this.m_SimilarPicturesLock)
                    {
                        // Iterates over a copy, so the Remove call does not change the collection
                        // being enumerated; only the first entry with a matching path is removed.
                        var picturesRemovedList = new List<PictureGUI>(this.m_SimilarPictures);
                        foreach (PictureGUI picture in picturesRemovedList)
                        {
                            if (picture.FilePath == e.Picture.FilePath)
                            {
                                this.m_SimilarPictures.Remove(picture);
                                break;
                            }
                        }
                    }
                }
                else
                {
                    this.Dispatcher.BeginInvoke(
                        DispatcherPriority.Normal, 
                        (ThreadStart)delegate
                        {
                            lock (this.m_SimilarPicturesLock)
                            {
                                // Same copy-then-remove step as the direct branch, run later on
                                // the GUI thread.
                                var picturesRemovedList = new List<PictureGUI>(this.m_SimilarPictures);
                                foreach (PictureGUI picture in picturesRemovedList)
                                {
                                    if (picture.FilePath == e.Picture.FilePath)
                                    {
                                        this.m_SimilarPictures.Remove(picture);
                                        break;
                                    }
                                }
                            }
                        });
                }
            }
        }

        /// <summary>
        /// Clean similar pictures event callback.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The event information.
        /// </param>
        private void OnCleanSimilarPictures(object sender, EventArgs e)
        {
            // FindTheSimilarPictures calls this directly on the GUI thread, so the clear happens
            // at once before its scan starts adding.
            if (this.Dispatcher.CheckAccess())
            {
                lock (this.m_SimilarPicturesLock)
                {
                    this.m_SimilarPictures.Clear();
                }
            }
            else
            {
                this.Dispatcher.BeginInvoke(
                    DispatcherPriority.Normal, 
                    (ThreadStart)delegate
                    {
                        lock (this.m_SimilarPicturesLock)
                        {
                            this.m_SimilarPictures.Clear();
                        }
                    });
            }
        }

        /// <summary>
        /// Clean pictures event callback.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The event args.
        /// </param>
        private void OnCleanPictures(object sender, EventArgs e)
        {
            // Resets everything tied to the loaded set. Both image displays are cleared by calling
            // the set-picture handlers with null events, which take their else branches, and
            // OnSetCurrentPicture's else branch also empties m_SimilarPictures. Then the list, the
            // date map and the tree are cleared together.
            if (this.Dispatcher.CheckAccess())
            {
                lock (this.m_PicturesLock)
                {
                    this.OnSetCurrentSimilarPicture(this, new SetPictureEvent(null, null));
                    this.OnSetCurrentPicture(this, new SetPictureEvent(null, null));
                    this.m_Pictures.Clear();
                    this.m_Date.Clear();
                    this.ImageTreeViewList.Items.Clear();
                }
            }
            else
            {
                this.Dispatcher.BeginInvoke(
                    DispatcherPriority.Normal, 
                    (ThreadStart)delegate
                    {
                        lock (this.m_PicturesLock)
                        {
                            this.OnSetCurrentSimilarPicture(this, new SetPictureEvent(null, null));
                            this.OnSetCurrentPicture(this, new SetPictureEvent(null, null));
                            this.m_Pictures.Clear();
                            this.m_Date.Clear();
                            this.ImageTreeViewList.Items.Clear();
                        }
                    });
            }
        }

        /// <summary>
        /// Catastrophic failure event occurred.
        /// </summary>
        /// <param name="sender">
        /// THe sender.
        /// </param>
        /// <param name="e">
        /// The event information.
        /// </param>
        private void OnFailure(object sender, FailureEvent e)
        {
            // Keeps the last message in ProgressBar.Tag and shows a modal box. Any severity other
            // than Warning is shown as an error.
            if (this.Dispatcher.CheckAccess())
            {
                lock (this.m_ProgressLock)
                {
                    this.ProgressBar.Tag = e.Message;
                    if (e.Severity == Severity.Warning)
                    {
                        System.Windows.MessageBox.Show("Warning : " + e.Message, "Warning", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("Error : " + e.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    }
                }
            }
            else
            {
                this.Dispatcher.BeginInvoke(
                    DispatcherPriority.Normal, 
                    (ThreadStart)delegate
                    {
                        lock (this.m_ProgressLock)
                        {
                            this.ProgressBar.Tag = e.Message;
                            if (e.Severity == Severity.Warning)
                            {
                                System.Windows.MessageBox.Show("Warning : " + e.Message, "Warning", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                            }
                            else
                            {
                                System.Windows.MessageBox.Show("Error : " + e.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                            }
                        }
                    });
            }
        }
        #endregion

        #region Image Display logic
        /// <summary>
        /// Scale image appropriately for it to fit and re-position it in the center
        /// </summary>
        /// <param name="imageControl">
        /// The image control.
        /// </param>
        /// <param name="picture">
        /// The Picture.
        /// </param>
        /// <param name="searchObject">
        /// Flag which controls whether or not object(s) will be searched in the image.
        /// </param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Cannot catch ES exceptions.")]
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Memory stream will be owned by image control and will be deallocated appropriately.")]
        private void PrepareImageSourceForImageControl(Image imageControl, Picture picture, bool searchObject = false)
        {
            // Shows a picture in two steps: the stored thumbnail at once, then a full image
            // decoded to fit the control, optionally with detected objects outlined. The original
            // size is captured first for the scale calculations.
            int origWidth = picture.Width, origHeight = picture.Height;

            // Properly setup the size and orientation of the image control so that 
            // later operations yield the right results.

            if (picture.Orientation >= 5)
            {
                // If orientation is vertical, flip width and height.

                imageControl.Width = this.m_ImageControlHeight;
                imageControl.Height = this.m_ImageControlWidth;
            }
            else
            {
                // Orientation values 1 to 4 in the EXIF scheme need no quarter turn, so the
                // control keeps the area's own width and height. Values 5 to 8 include a 90-degree
                // turn, hence the swap above.
                imageControl.Width = this.m_ImageControlWidth;
                imageControl.Height = this.m_ImageControlHeight;
            }

            // First properly resize the thumbnail and correct its orientation in the image control.

            var thumbNail = picture.Thumbnail;

            // Built with the original picture size and used only by the two CorrectForOrientation
            // calls.
            PictureGUI pictureGUI = new PictureGUI(picture, origWidth, origHeight);

            // With no stored thumbnail, the control keeps its previous Source until the full image
            // arrives.
            if (thumbNail != null)
            {
                // The PNG round trip reads its stream from the start.
                imageControl.Source = Utility.Convert(thumbNail);

                // CorrectForOrientation is called with true for the thumbnail and again with false
                // for the decoded image.
                Utility.CorrectForOrientation(imageControl, pictureGUI, true);
            }

            // ThreadStart inside a closure knows the address of the method being
            // called, so it can't be predefined.

            ThreadStart ts = delegate()
            {
                // Decoding runs as a queued action on the GUI thread, after the thumbnail has been
                // shown and the method has returned.
                Action resetImageControls = () =>
                {
                    // ratio to scale from original image to image used to display, aka image control.

                    float scaleRatio = Math.Min((float)imageControl.Width / origWidth, (float)imageControl.Height / origHeight);

                    // The image is decoded straight at the display size rather than at full
                    // resolution.
                    BitmapSource source = Utility.CreateImageSource(picture.FilePath, (int)(picture.Width * scaleRatio), (int)(picture.Height * scaleRatio));
                    
                    if (searchObject)
                    {
                        // The outlines are drawn on a System.Drawing bitmap copy of the decoded
                        // image, which is converted back to a BitmapSource at the end.
                        System.Drawing.Bitmap bmpOut = Utility.Convert(source);

                        // Shrinks or grows the image so its longer side equals ScaledImageSize.
                        // For example, 746x560 with ScaledImageSize 400 gives a factor of
                        // min(0.536, 0.714) = 0.536 and a detection image of about 400x300.
                        float objectDetectionScalingFactor = Math.Min((float)this.m_Options.ScaledImageSize / bmpOut.Width, (float)this.m_Options.ScaledImageSize / bmpOut.Height);

                        int scaledImageWidth = (int)(bmpOut.Width * objectDetectionScalingFactor);
                        int scaledImageHeight = (int)(bmpOut.Height * objectDetectionScalingFactor);

                        // Both the scaled bitmap and its Graphics are disposed at the end of the
                        // using blocks; bmpOut is disposed separately after its outlines are
                        // converted.
                        using (System.Drawing.Bitmap scaledImageForObjectDetection = new System.Drawing.Bitmap(scaledImageWidth, scaledImageHeight))
                        using (System.Drawing.Graphics fromImage = System.Drawing.Graphics.FromImage(scaledImageForObjectDetection))
                        {
                            fromImage.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            fromImage.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            fromImage.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            fromImage.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                            // SourceCopy overwrites the destination pixels instead of blending
                            // with them, so the blank new bitmap does not affect the copy.
                            fromImage.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                            fromImage.DrawImage(bmpOut, new System.Drawing.Rectangle(0, 0, scaledImageWidth, scaledImageHeight));

                            var faceRectangles = ImageProcessing.DetectFacesOpenCV(scaledImageForObjectDetection, 1.2f);

                            using (System.Drawing.Graphics withOriginalImage = System.Drawing.Graphics.FromImage(bmpOut))
                            {
                                System.Drawing.Pen pen = new System.Drawing.Pen(System.Drawing.Color.Fuchsia, 3);
                                foreach (var aRectangle in faceRectangles)
                                {
                                    // The rectangles are in detection-image coordinates, and
                                    // dividing by the factor maps them onto bmpOut. For example, x
                                    // = 100 at a factor of 0.536 becomes 186.
                                    withOriginalImage.DrawRectangle(pen, (int)(aRectangle.X / objectDetectionScalingFactor), (int)(aRectangle.Y / objectDetectionScalingFactor), (int)(aRectangle.Width / objectDetectionScalingFactor), (int)(aRectangle.Height / objectDetectionScalingFactor));
                                }
                                pen.Dispose();

                                // The outlined bitmap replaces the plain decoded source that the
                                // control will show.
                                source = Utility.Convert(bmpOut);
                            }
                        }
                        bmpOut.Dispose();
                    }

                    // Replaces the thumbnail shown earlier with the decoded image.
                    imageControl.Source = source;

                    // Re-applies the orientation correction for the new source.
                    Utility.CorrectForOrientation(imageControl, pictureGUI, false);
                };

                // Make sure any action performed (including images) on the
                // control are performed on the thread that created the control,
                // this is the primary GUI thread.

                this.Dispatcher.BeginInvoke(resetImageControls);
            };

            new Thread(ts) { Priority = ThreadPriority.BelowNormal }.Start();
        }

        /// <summary>
        /// A picture is shown only when both Picture and ImageMetaData are present. If either is
        /// null, the image and its metadata are cleared, and the similar list is emptied as well.
        /// </summary>
        private void OnSetCurrentPicture(object sender, SetPictureEvent e)
        {
            if (this.Dispatcher.CheckAccess())
            {
                lock (this.m_ImageControlCurrentPictureLock)
                {
                    if (e.Picture != null && e.ImageMetaData != null)
                    {
                        // The image loads in the background; the metadata below is replaced at
                        // once.
                        this.PrepareImageSourceForImageControl(this.ImageControl, e.Picture);

                        this.m_ImageMetaData.Clear();
                        foreach (MetaDataPair pair in e.ImageMetaData)
                        {
                            this.m_ImageMetaData.Add(pair);
                        }
                    }
                    else
                    {
                        this.m_ImageMetaData.Clear();
                        this.ImageControl.Source = null;
                        this.m_SimilarPictures.Clear();
                    }
                }
            }
            else
            {
                this.Dispatcher.BeginInvoke(
                    DispatcherPriority.Normal, 
                    (ThreadStart)delegate
                    {
                        lock (this.m_ImageControlCurrentPictureLock)
                        {
                            if (e.Picture != null && e.ImageMetaData != null)
                            {
                                this.PrepareImageSourceForImageControl(this.ImageControl, e.Picture);

                                this.m_ImageMetaData.Clear();
                                foreach (MetaDataPair pair in e.ImageMetaData)
                                {
                                    this.m_ImageMetaData.Add(pair);
                                }
                            }
                            else
                            {
                                this.m_ImageMetaData.Clear();
                                this.ImageControl.Source = null;
                                this.m_SimilarPictures.Clear();
                            }
                        }
                    });
            }
        }

        /// <summary>
        /// While the presenter is busy, the controls that start new work are disabled and only
        /// Abort is enabled; the reverse applies once it is idle. The same settings are applied
        /// directly on the GUI thread or by queuing ts.
        /// </summary>
        private void OnProcessing(object sender, ProcessingEvent e)
        {
            ThreadStart ts = () =>
            {
                lock (this.m_ImageControlSimilarPictureLock)
                {
                    this.BrowseButton.IsEnabled = !e.Busy;
                    this.Options.IsEnabled = !e.Busy;
                    this.CopyAllButton.IsEnabled = !e.Busy;
                    this.ResizeAllButton.IsEnabled = !e.Busy;
                    this.RefreshButton.IsEnabled = !e.Busy;
                    this.ReloadButton.IsEnabled = !e.Busy;
                    this.ImageControl.IsEnabled = !e.Busy;
                    this.SimilarImageControl.IsEnabled = !e.Busy;
                    this.SimilarImages.IsEnabled = !e.Busy;
                    this.ImageFileList.IsEnabled = !e.Busy;
                    this.PictureSorting.IsEnabled = !e.Busy;
                    this.SimilarPictures.IsEnabled = !e.Busy;
                    this.GeoTagButton.IsEnabled = !e.Busy;
                    // The timing list is re-enabled after a busy period only when the
                    // date-time search is chosen.
                    this.SimilarPictureSearchCondition.IsEnabled = !e.Busy && ((string)this.SimilarPictures.SelectedItem == FindSimilarPictures.SimilarPictureInDateTime.ToString());
                    // Abort is the one control enabled only while the presenter is busy.
                    this.ButtonAbort.IsEnabled = e.Busy;
                    // Shows the presenter's directory list text after each change of the busy
                    // state.
                    this.FileNameLabel.Content = this.m_PictureFilterPresenter.AllDirectoriesInString;
                }
            };

            if (this.Dispatcher.CheckAccess())
            {
                // The direct path sets the same values as ts without taking a lock.
                this.BrowseButton.IsEnabled = !e.Busy;
                this.Options.IsEnabled = !e.Busy;
                this.CopyAllButton.IsEnabled = !e.Busy;
                this.ResizeAllButton.IsEnabled = !e.Busy;
                this.RefreshButton.IsEnabled = !e.Busy;
                this.ReloadButton.IsEnabled = !e.Busy;
                this.ImageControl.IsEnabled = !e.Busy;
                this.SimilarImageControl.IsEnabled = !e.Busy;
                this.SimilarImages.IsEnabled = !e.Busy;
                this.ImageFileList.IsEnabled = !e.Busy;
                this.PictureSorting.IsEnabled = !e.Busy;
                this.SimilarPictures.IsEnabled = !e.Busy;
                this.GeoTagButton.IsEnabled = !e.Busy;
                this.SimilarPictureSearchCondition.IsEnabled = !e.Busy && ((string)this.SimilarPictures.SelectedItem == FindSimilarPictures.SimilarPictureInDateTime.ToString());
                this.ButtonAbort.IsEnabled = e.Busy;
                this.FileNameLabel.Content = this.m_PictureFilterPresenter.AllDirectoriesInString;
            }
            else
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, ts);
            }
        }

        /// <summary>
        /// On Setting Current Similar Picture Details.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The event info.
        /// </param>
        private void OnSetCurrentSimilarPicture(object sender, SetPictureEvent e)
        {
            // Mirrors OnSetCurrentPicture for the similar image, but the clearing branch leaves
            // the similar list in place.
            if (this.Dispatcher.CheckAccess())
            {
                lock (this.m_ImageControlSimilarPictureLock)
                {
                    if (e.Picture != null && e.ImageMetaData != null)
                    {
                        this.PrepareImageSourceForImageControl(this.SimilarImageControl, e.Picture);

                        this.m_SimilarImageMetaData.Clear();
                        foreach (MetaDataPair pair in e.ImageMetaData)
                        {
                            this.m_SimilarImageMetaData.Add(pair);
                        }
                    }
                    else
                    {
                        this.SimilarImageControl.Source = null;
                        this.m_SimilarImageMetaData.Clear();
                    }
                }
            }
            else
            {
                this.Dispatcher.BeginInvoke(
                    DispatcherPriority.Normal, 
                    (ThreadStart)delegate
                    {
                        lock (this.m_ImageControlSimilarPictureLock)
                        {
                            if (e.Picture != null && e.ImageMetaData != null)
                            {
                                this.PrepareImageSourceForImageControl(this.SimilarImageControl, e.Picture);

                                this.m_SimilarImageMetaData.Clear();
                                foreach (MetaDataPair pair in e.ImageMetaData)
                                {
                                    this.m_SimilarImageMetaData.Add(pair);
                                }
                            }
                            else
                            {
                                this.SimilarImageControl.Source = null;
                                this.m_SimilarImageMetaData.Clear();
                            }
                        }
                    });
            }
        }
        #endregion

        private void ButtonAbortClick(object sender, RoutedEventArgs e)
        {
            // Asks the presenter to stop its running work; OnProcessing then re-enables the
            // controls when the presenter reports it is no longer busy.
            this.m_PictureFilterPresenter.Abort();
        }

        private void MenuItemCurrentPictureMetaDataClick(object sender, RoutedEventArgs e)
        {
            // The dialog receives the live metadata collection of the current picture.
            MetaDataDialog metaData = new MetaDataDialog(this.m_ImageMetaData);

            metaData.ShowDialog();
        }

        private void MenuItemCurrentPictureScaleAndSaveAsClick(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog())
            {
                saveFileDialog.CheckPathExists = true;

                // The output size comes from the picture's stored size and ResizeRatio.
                var pic = this.m_PictureFilterPresenter.GetPicture(this.CurrentImage);

                // For example, 4000x3000 with ResizeRatio 0.25 gives 1000x750 and the suggested
                // name "photo_1000x750.jpg". Math.Max keeps each side at least 1 pixel for very
                // small ratios. The suggested name always ends in .jpg, while the filter uses the
                // original extension.
                int width = (int)Math.Max(1, pic.Width * this.m_Options.ResizeRatio);
                int height = (int)Math.Max(1, pic.Height * this.m_Options.ResizeRatio);
                
                saveFileDialog.Filter = "Image file|*" + Path.GetExtension(this.CurrentImage);
                saveFileDialog.FileName = Path.GetFileNameWithoutExtension(this.CurrentImage) + "_" + width + "x" + height + ".jpg";

                if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    ImageProcessing.SaveImage(this.CurrentImage, saveFileDialog.FileName, width, height);
                }
            }
        }

        private void MenuItemSimilarPictureScaleAndSaveAsClick(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog())
            {
                saveFileDialog.CheckPathExists = true;

                // Works like the current-picture version, but uses the current similar picture.
                var pic = this.m_PictureFilterPresenter.GetPicture(this.CurrentSimilarImage);

                int width = (int)Math.Max(1, pic.Width * this.m_Options.ResizeRatio);
                int height = (int)Math.Max(1, pic.Height * this.m_Options.ResizeRatio);

                saveFileDialog.Filter = "Image file|*" + Path.GetExtension(this.CurrentSimilarImage);
                saveFileDialog.FileName = Path.GetFileNameWithoutExtension(this.CurrentSimilarImage) + "_" + width + "x" + height + ".jpg";

                if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    ImageProcessing.SaveImage(this.CurrentSimilarImage, saveFileDialog.FileName, width, height);
                }
            }
        }

        private void MenuItemCurrentPictureSaveAsClick(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog())
            {
                saveFileDialog.CheckPathExists = true;

                saveFileDialog.Filter = "Image file|*" + Path.GetExtension(this.CurrentImage);
                saveFileDialog.FileName = Path.GetFileName(this.CurrentImage);

                if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Copies the file byte for byte and overwrites the target if it already
                    // exists.
                    File.Copy(this.CurrentImage, saveFileDialog.FileName, true);
                }
            }
        }

        private void MenuItemCurrentPictureOpenFolderClick(object sender, RoutedEventArgs e)
        {
            if (File.Exists(this.CurrentImage))
            {
                // Passing a folder path to Process.Start opens it with the shell's default
                // handler.
                System.Diagnostics.Process.Start(Path.GetDirectoryName(this.CurrentImage));
            }
        }

        private void MenuItemSimilarPictureOpenFolderClick(object sender, RoutedEventArgs e)
        {
            if (File.Exists(this.CurrentSimilarImage))
            {
                System.Diagnostics.Process.Start(Path.GetDirectoryName(this.CurrentSimilarImage));
            }
        }

        private void MenuItemCurrentPictureDetectObjectClick(object sender, RoutedEventArgs e)
        {
            // Shows the current picture again, this time with its detected objects outlined.
            this.PrepareImageSourceForImageControl(this.ImageControl, this.m_PictureFilterPresenter.GetPicture(this.CurrentImage), true);
        }

        private void MenuItemSimilarPictureDetectObjectClick(object sender, RoutedEventArgs e)
        {
            // Shows the similar picture again, this time with its detected objects outlined.
            this.PrepareImageSourceForImageControl(this.SimilarImageControl, this.m_PictureFilterPresenter.GetPicture(this.CurrentSimilarImage), true);
        }

        private void MenuItemSimilarPictureMetaDataClick(object sender, RoutedEventArgs e)
        {
            // The dialog receives the live metadata collection of the similar picture.
            MetaDataDialog metaData = new MetaDataDialog(this.m_SimilarImageMetaData);

            metaData.ShowDialog();
        }

        private void MenuItemSimilarPictureSaveAsClick(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog())
            {
                saveFileDialog.CheckPathExists = true;

                saveFileDialog.Filter = "Image file|*" + Path.GetExtension(this.CurrentSimilarImage);
                saveFileDialog.FileName = Path.GetFileName(this.CurrentSimilarImage);

                if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Copies the similar picture unchanged and overwrites the target if it already
                    // exists.
                    File.Copy(this.CurrentSimilarImage, saveFileDialog.FileName, true);
                }
            }
        }

        private void OptionsClick(object sender, RoutedEventArgs e)
        {
            // The dialog gets the same options instance that later actions read from.
            Options optionsDialog = new Options(this.m_Options);

            optionsDialog.ShowDialog();
        }

        private void CopyAllButtonClick(object sender, RoutedEventArgs e)
        {
            // Does nothing when no pictures are loaded.
            if (this.m_Pictures.Count > 0)
            {
                using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
                {
                    fbd.Description = "Save all images in ...";
                    fbd.ShowNewFolderButton = true;
                    fbd.RootFolder = Environment.SpecialFolder.MyComputer;

                    if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        string folder = fbd.SelectedPath;

                        ThreadStart savePictures = () =>
                            {
                                // The Pictures snapshot is taken on the worker when it runs, so it
                                // reflects the list at that moment.
                                this.m_PictureFilterPresenter.SavePictures(this.Pictures, folder);
                            };

                        new Thread(savePictures)
                        {
                            Priority = ThreadPriority.BelowNormal
                        }.Start();
                    }
                }
            }
        }

        private void ResizeAllButtonClick(object sender, RoutedEventArgs e)
        {
            if (this.m_Pictures.Count > 0)
            {
                using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
                {
                    fbd.Description = "Resize and Save all images in ...";
                    fbd.ShowNewFolderButton = true;
                    fbd.RootFolder = Environment.SpecialFolder.MyComputer;

                    if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        string folder = fbd.SelectedPath;
                        // Resets the bar, because the presenter reports resize progress through
                        // OnProgressReport.
                        this.ProgressBar.Value = 0;

                        ThreadStart savePictures = () =>
                            {
                                // Uses the same ResizeRatio as the single-picture scale-and-save
                                // menu items.
                                this.m_PictureFilterPresenter.ResizeAndSavePictures(this.Pictures, folder, this.m_Options.ResizeRatio);
                            };

                        new Thread(savePictures)
                        {
                            Priority = ThreadPriority.BelowNormal
                        }.Start();
                    }
                }
            }
        }

        private void GeoTagButtonClick(object sender, RoutedEventArgs e)
        {
            // The dialog gets the live picture collection and the presenter itself.
            GeoTagging geoTag = new GeoTagging(this.m_Pictures, m_PictureFilterPresenter);

            geoTag.ShowDialog();
        }

        private void ImageTreeViewListSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (this.ImageTreeViewList.SelectedItem != null)
            {
                // Group headers are TreeViewItems, so the as-cast returns null for them and they
                // are ignored. Only thumbnail Images carry a path, held in their ToolTip.
                var image = this.ImageTreeViewList.SelectedItem as Image;
                if (image != null)
                {
                    this.SetCurrentPicture((string)image.ToolTip);
                }
            }
        }
    }
}
