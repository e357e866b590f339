/*
 * Sits between a GUI and a PictureDataBase, keeping the current picture, the current similar
 * picture and a list of similar pictures, and reports every change through events rather than
 * return values. Long operations (loading directories, reloading the repository, saving, resizing,
 * object detection) share a busy flag and an abort flag guarded by one lock. StartBusy lets only
 * one of these operations run at a time, Abort asks the running one to stop before its next item,
 * and each operation clears both flags in its finally block. Loading clears the database, collects
 * file paths per folder, builds pictures in parallel into a delayed buffer and flushes that buffer
 * once per folder. Selecting a picture gathers its EXIF metadata into name/value pairs for the
 * view. Failures are reported through the Failure event with a Severity; the only error thrown to
 * the caller is an unknown search method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;

using Utilities;
using Images;
using Goheer.EXIF;

namespace PictureFilterPresenter
{
    /**
    * @brief Event handler for a new pictures are added to picture dtabase.
    */
    public delegate void PictureAddedEventHandler(Object sender, PictureModificationEvent e);
    /**
    * @brief Event handler for pictures are removed from picture dtabase.
    */
    public delegate void PictureRemovedEventHandler(Object sender, PictureModificationEvent e);
    /**
    * @brief Event handler for failure
    */
    public delegate void FailureEventHandler(Object sender, FailureEvent e);
    /**
    * @brief Set the current picture
    */
    public delegate void SetPictureEventHandler(Object sender, SetPictureEvent e);
    /**
    * @brief Clean similar pictures
    */
    public delegate void CleanPicturesEventHandler(Object sender, System.EventArgs e);
    /**
    * @brief Similar pictures are added
    */
    public delegate void SimilarPictureAddedEventHandler(Object sender, PictureModificationEvent e);
    /**
    * @brief Similar pictures are removed
    */
    public delegate void SimilarPictureRemovedEventHandler(Object sender, PictureModificationEvent e);
    /**
    * @brief Report progress
    */
    public delegate void ProgressReportEventHandler(Object sender, ProgressReportEvent e);
    /**
    * @brief Event handler for process is busy
    */
    public delegate void ProcessBusyEventHandler(Object sender, ProcessingEvent e);

    /**
    * @enum FindSimilarPictures
    * @brief List all similare picture detection methods
    */
    public enum FindSimilarPictures
    {
        /// <summary>
        /// SearchSimilarPictures matches its string argument against ToString() of these members,
        /// so the exact spelling of each name, Diabled included, is the string callers must pass.
        /// </summary>
        Diabled = 0,
        SimilarPicturesInFileSize,
        SimilarPicturesInFileName,
        SimilarPictureInDateTime,
        SimilarPictureInHistogram,
        PicturesInTheSameFolder
    }
    /**
    * @enum Severity
    * @brief Levels of a failure
    */
    public enum Severity
    {
        /// <summary>
        /// Ordered by increasing gravity from an explicit 0, so cast values run 0 to 3; this class
        /// itself raises only Warning and Error.
        /// </summary>
        Message = 0,
        Warning,
        Error,
        Fatal
    }

    /**
    * @class PictureFilterPresenter
    * @brief Provides interface functions that the GUI can use
    */
    public class PictureFilterPresenter
    {
        /**
        * @brief Holds all pictures loaded
        */
        PictureDataBase m_PictureDataBase = new PictureDataBase();
        /// <summary>
        /// Filled by SearchSimilarPictures and trimmed by RemovePicture; the SimilarPictures
        /// property hands out this list itself, so its lock covers only reading the reference, not
        /// Add, Remove or Clear on the list.
        /// </summary>
        List<Picture> m_SimilarPictures = new List<Picture>();
        Picture m_CurrentPicture = null;
        Picture m_CurrentSimilarPicture = null;
        /// <summary>
        /// Guards the two current-picture fields, the similar-list reference and both flags.
        /// StartBusy takes it and then sets Busy, which locks it again; Monitor locks are reentrant
        /// on the same thread, so this nesting does not deadlock.
        /// </summary>
        Object m_Lock = new Object();

        /// <summary>
        /// All events are raised synchronously on the thread that triggers them; during
        /// AddPictureDirectory, PictureAdded, ReportProgress and Failure come from Parallel.For
        /// worker threads, so handlers may run concurrently and off the UI thread.
        /// </summary>
        public event PictureAddedEventHandler PictureAdded;
        public event PictureRemovedEventHandler PictureRemoved;
        public event FailureEventHandler Failure;
        public event SetPictureEventHandler SetTheCurrentPicture;
        public event SetPictureEventHandler SetTheCurrentSimilarPicture;
        public event CleanPicturesEventHandler CleanSimilarPictures;
        public event CleanPicturesEventHandler CleanPictures;
        public event SimilarPictureAddedEventHandler SimilarPictureAdded;
        public event SimilarPictureRemovedEventHandler SimilarPictureRemoved;
        public event ProgressReportEventHandler ReportProgress;
        public event ProcessBusyEventHandler ProcessIsBusy;

        /// <summary>
        /// m_Busy is true while one long operation runs; m_Aborted is set by Abort, polled before
        /// each item and reset when the operation ends.
        /// </summary>
        bool m_Busy = false;
        bool m_Aborted = false;

        Picture CurrentPicture
        {
            get { lock (m_Lock) return m_CurrentPicture; }
            set { lock (m_Lock) m_CurrentPicture = value; }
        }
        Picture CurrentSimilarPicture
        {
            get { lock (m_Lock) return m_CurrentSimilarPicture; }
            set { lock (m_Lock) m_CurrentSimilarPicture = value; }
        }
        public List<Picture> SimilarPictures
        {
            get { lock (m_Lock) return m_SimilarPictures; }
            private set { lock (m_Lock) m_SimilarPictures = value; }
        }
        bool Busy
        {
            get { lock (m_Lock) return m_Busy; }
            // ProcessIsBusy fires only on a real change and before the field is stored, while
            // m_Lock is held, so a handler reading Busy on the same thread still sees the old
            // value.
            set { lock (m_Lock) if (m_Busy != value) { OnSetBusy(value); m_Busy = value; } }
        }
        /// <summary>
        /// Checks and sets Busy in one lock, so two operations started together never both run.
        /// </summary>
        bool StartBusy()
        {
            lock (m_Lock)
            {
                if (m_Busy)
                {
                    return false;
                }
                // Goes through the property, not the field, so ProcessIsBusy(true) is raised for
                // the operation that just won the flag.
                Busy = true;
                return true;
            }
        }
        bool Aborted
        {
            get { lock (m_Lock) return m_Aborted; }
            set { lock (m_Lock) m_Aborted = value; }
        }

        /// <summary>
        /// Passes the database's own text form of its search directories through unchanged.
        /// </summary>
        public String AllDirectoriesInString
        {
            get { return m_PictureDataBase.SearchDirectoriesInString; }
        }

        /**
        * @brief Sets the base search directory
        */
        public void SetSearchDirectory(String directory)
        {
            m_PictureDataBase.SetSearchDirectory(directory);
        }
        /*
        * @brief Returns the file path of the current picture
        */
        public String GetCurrentPicture()
        {
            // Gives an empty string rather than null when nothing is selected, so callers can test
            // the result with String.IsNullOrEmpty.
            if (CurrentPicture == null)
            {
                return String.Empty;
            }
            else
            {
                return CurrentPicture.FilePath;
            }
        }
        /*
        * @brief Returns the file path of the current similar picture
        */
        public String GetCurrentSimilarPicture()
        {
            if (CurrentSimilarPicture == null)
            {
                return String.Empty;
            }
            else
            {
                return CurrentSimilarPicture.FilePath;
            }
        }
        /*
        * @brief Sets the current picture
        */
        public void SetCurrentPicture(String pic)
        {
            // A null or empty path clears the selection and raises SetTheCurrentPicture with null
            // picture and metadata. Otherwise the picture is looked up and stored, a metadata list
            // is built that starts with FilePath and then holds each translation tag with a
            // non-empty EXIF value, and the event carries both.
            if (!String.IsNullOrEmpty(pic))
            {
                try
                {
                    Picture selectedPicture = m_PictureDataBase.GetPicture(pic);

                    CurrentPicture = selectedPicture;

                    // Only the Values of translator are used here, as the EXIF tag names to query
                    // for this picture.
                    translation translator = new translation();

                    IList<MetaDataPair> metadata = new List<MetaDataPair>();            
                    metadata.Add(new MetaDataPair("FilePath", CurrentPicture.FilePath));


                    foreach (String exifTagName in translator.Values)
                    {
                        String exifTagValue = selectedPicture.GetEXIFData(exifTagName);
                        // Tags that give an empty string are left out, so the metadata list
                        // carries only tags this picture actually has.
                        if (exifTagValue != String.Empty)
                        {
                            metadata.Add(new MetaDataPair(exifTagName, exifTagValue));
                        }
                    }

                    // Runs only after every EXIF value has been read for the list, and before
                    // listeners receive the picture.
                    selectedPicture.StripData();
                    OnSetTheCurrentPicture(new SetPictureEvent(selectedPicture, metadata));
                }
                catch (Exception exp)
                {
                    // The selection is reset before the events, so a listener calling
                    // GetCurrentPicture during them gets an empty string; the failure is reported
                    // as an Error, not thrown.
                    CurrentPicture = null;
                    OnSetTheCurrentPicture(new SetPictureEvent(null, null));
                    OnFailure(new FailureEvent(Severity.Error, "Loading Picture : " + pic + "!\n" + exp.Message));
                }
            }
            else
            {
                CurrentPicture = null;
                OnSetTheCurrentPicture(new SetPictureEvent(null, null));
            }
        }
        /*
        * @brief Sets the current similar picture
        */
        public void SetCurrentSimilarPicture(String pic)
        {
            // Same steps as SetCurrentPicture, but for the similar-picture slot and its own
            // SetTheCurrentSimilarPicture event.
            if (!String.IsNullOrEmpty(pic))
            {
                try
                {
                    Picture selectedPicture = m_PictureDataBase.GetPicture(pic);
                    CurrentSimilarPicture = selectedPicture;

                    translation translator = new translation();

                    IList<MetaDataPair> metadata = new List<MetaDataPair>();
                    metadata.Add(new MetaDataPair("FilePath", m_CurrentSimilarPicture.FilePath));
                    

                    foreach (String exifTagName in translator.Values)
                    {
                        String exifTagValue = selectedPicture.GetEXIFData(exifTagName);
                        if (exifTagValue != String.Empty)
                        {
                            metadata.Add(new MetaDataPair(exifTagName, exifTagValue));
                        }
                    }
                    selectedPicture.StripData();
                    OnSetTheCurrentSimilarPicture(new SetPictureEvent(selectedPicture, metadata));
                }
                catch (Exception exp)
                {
                    CurrentSimilarPicture = null;
                    OnSetTheCurrentSimilarPicture(new SetPictureEvent(null, null));
                    OnFailure(new FailureEvent(Severity.Error, "Loading Picture : " + pic + "!\n" + exp.Message));
                }
            }
            else
            {
                CurrentSimilarPicture = null;
                OnSetTheCurrentSimilarPicture(new SetPictureEvent(null, null));
            }
        }
        /*
        * @brief Search for pictures who are similar to the picture "pic"
        * @param pic : current picture
        * @param findPicture : similarity type
        * @param seconds : the maximum validate time for decision 
        * @param ratio : ratio of the picture's size to search for similar images
        * @param maxPicture : a maximum pictures to return
        */
        public void SearchSimilarPictures(Picture pic, String findPicture, int seconds = 0, double ratio = 0.9 , int maxPicture = 1000)
        {
            // A null picture does nothing and raises no event. Otherwise the old list and the view
            // are cleared first, so if the method then throws for an unknown search string, the
            // similar list is already empty.
            if (pic != null)
            {
                SimilarPictures.Clear();
                OnCleanSimilarPictures();
                IEnumerable<Picture> foundItems = null;
                // The search string is compared with enum member names; for example
                // "SimilarPicturesInFileName" selects name search. seconds is passed on only for
                // the date search.
                if (findPicture == FindSimilarPictures.SimilarPicturesInFileName.ToString())
                {
                    foundItems = m_PictureDataBase.FindPicturesOfSimilarNames(pic);
                }
                else if (findPicture == FindSimilarPictures.SimilarPicturesInFileSize.ToString())
                {
                    foundItems = m_PictureDataBase.FindPicturesOfTheSameSize(pic);
                }
                else if (findPicture == FindSimilarPictures.SimilarPictureInDateTime.ToString())
                {
                    foundItems = m_PictureDataBase.FindPicturesOfCloseCreationDate(pic, seconds);
                }
                else if (findPicture == FindSimilarPictures.PicturesInTheSameFolder.ToString())
                {
                    foundItems = m_PictureDataBase.FindPicturesInTheSameFolder(pic);
                }
                else if (findPicture == FindSimilarPictures.Diabled.ToString())
                {
                    // Diabled yields an empty result, so listeners see only the clean event and no
                    // additions.
                    foundItems = new List<Picture>();
                }
                else
                {
                    throw new Exception("Unknown picture search method!");
                }

                // The result is enumerated once here, so a lazily built sequence from the database
                // is evaluated at this point; each match is appended and announced on its own.
                foreach (Picture p in foundItems)
                {
                    SimilarPictures.Add(p);
                    OnSimilarPictureAdded(new PictureModificationEvent(p));
                }
            }
        }
        /**
        * @brief Aborts the ongoing tasks
        */
        public void Abort()
        {
            // Acts only while an operation is busy and no abort is pending, so repeated calls
            // raise the warning once. It stops nothing directly: the operation finishes its
            // current item and skips the rest.
            if ((Aborted == false) && (Busy == true))
            {
                Aborted = true;
                OnFailure(new FailureEvent(Severity.Warning, "Aborting operations!"));
            }
        }
        /**
        * @brief Reload the perv loaded directories
        */
        public void ReloadDirectories(List<String> supportedPictures, Boolean readSubFolder, Boolean skipUnaccessibleFolders)
        {
            // The directory list is copied before the call because AddPictureDirectory registers
            // each folder again through AddSearchDirectory while it iterates the list it was
            // given.
            IList<String> folders = new List<String>(m_PictureDataBase.SearchDirectories);
            AddPictureDirectory(folders, supportedPictures, readSubFolder, skipUnaccessibleFolders);
        }
        /**
         * @brief Adds all files in the specified folder to the string list "filePaths"
         * @brief Searches also in all sub folders and adds these files too
         * @param folder Name of the folder directory to search in
         * @param supportedPictures
         * @param skipUnaccessibleFolders
         * @param filePaths string list the files are added to
         */
        private void ApplyAllFiles(String folder, List<String> supportedPictures, Boolean skipUnaccessibleFolders, List<String> filePaths)
        {
            // Applies every pattern to the top level of folder, then recurses into each subfolder.
            // A file matching more than one pattern is added once per pattern. Errors listing
            // folder itself go to the caller.
            foreach (String supportedFile in supportedPictures)
            {
                foreach (String file in Directory.GetFiles(folder, supportedFile, SearchOption.TopDirectoryOnly))
                {
                    filePaths.Add(file);
                }
            }

            // An error anywhere inside a subfolder's recursion is caught here, so that whole
            // subtree is skipped and the remaining siblings are still searched; it is reported as
            // an Error unless skipUnaccessibleFolders is set.
            foreach (String d in Directory.GetDirectories(folder))
            {
                try
                {
                    ApplyAllFiles(d, supportedPictures, skipUnaccessibleFolders, filePaths);
                }
                catch (Exception e)
                {
                    if (!skipUnaccessibleFolders)
                    {
                        OnFailure(new FailureEvent(Severity.Error, e.Message));
                    }
                }
            }
        }
        /**
        * @brief Loads all picture in from the dataBase
        */
        public void LoadPictureRepository()
        {
            // Re-announces pictures already held by the database without reading the folders
            // again; entries whose file no longer exists are collected and removed at the end.
            if (StartBusy())
            {
                // Declared outside the try so the finally block can still remove whatever missing
                // files were found before an exception or abort.
                IList<Picture> filesToRemove = new List<Picture>();
                try
                {
                    OnCleanPictures();

                    // A snapshot, so indexing by i stays valid even though the database is not
                    // touched until the finally block.
                    IList<Picture> allPictures = new List<Picture>(m_PictureDataBase.Pictures);
                    for (int i = 0; i < allPictures.Count(); i++)
                    {
                        // After an abort the loop still runs to the end but skips each remaining
                        // item.
                        if (!Aborted)
                        {
                            try
                            {
                                if (File.Exists(allPictures[i].FilePath))
                                {                                    
                                    OnPictureAdded(new PictureModificationEvent(allPictures[i]));
                                    // Progress uses i + 1 over the full count, so a missing file
                                    // leaves a gap: with 10 pictures and the third missing, it
                                    // reports 1, 2, 4 through 10 of 10.
                                    OnReportProgress(new ProgressReportEvent("Loading Pictures", i + 1, allPictures.Count()));
                                }
                                else
                                {
                                    // It is not possible to remove an item from an enumeration
                                    filesToRemove.Add(allPictures[i]);
                                }
                            }
                            catch (Exception e)
                            {
                                // A failure for one picture is reported with its path and the loop
                                // continues with the next.
                                OnFailure(new FailureEvent(Severity.Error, "Loading Picture : " + allPictures[i].FilePath + "!\n" + e.Message));        
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Reached only for failures outside the per-picture try, such as the snapshot
                    // or the clean event.
                    OnFailure(new FailureEvent(Severity.Warning, "Fail to reload, can not load the last opened pictures."));   
                }
                finally
                {
                    Aborted = false;
                    Busy = false;

                    // The removal runs after the flags are cleared, and also after an abort or
                    // exception, with the files found so far.
                    m_PictureDataBase.RemovePicture(filesToRemove);
                }
            }
            else
            {
                // Only this method and AddPictureDirectory report a refusal; the save, resize and
                // detect methods return silently when busy.
                OnFailure(new FailureEvent(Severity.Warning, "The application is busy openning a directory!"));
            }
        }
        /**
        * @brief Opens directories in background
        * @param directories strings of directories
        */
        public void AddPictureDirectory(IEnumerable<String> directories, List<String> supportedPictures, Boolean readSubFolder, Boolean skipUnaccessibleFolders)
        {
            // Clears the database and the view first, so the given directories replace what was
            // loaded rather than extend it. A directory that does not exist is skipped without a
            // message.
            if (StartBusy())
            {
                try
                {
                    m_PictureDataBase.CleanPictures();
                    OnCleanPictures();
                    foreach (String folder in directories)
                    {
                        if (Directory.Exists(folder))
                        {
                            List<String> filePaths = new List<string>();
                            // read all pictures
                            if (readSubFolder)
                            {
                                ApplyAllFiles(folder, supportedPictures, skipUnaccessibleFolders, filePaths);
                            }
                            else
                            {
                                foreach (String supportFile in supportedPictures)
                                {
                                    filePaths.AddRange(Directory.GetFiles(folder, supportFile, SearchOption.TopDirectoryOnly));
                                }
                            }

                            // Add the directory to the search list
                            m_PictureDataBase.AddSearchDirectory(folder);
                            // Baseline count for this folder, so progress counts only pictures
                            // added since the folder started.
                            int picturesBefore = m_PictureDataBase.NumberOfPictures();

                            // Execute in parallel
                            // Parallel execution
                            ParallelOptions options = new ParallelOptions();
                            // At most 20 pictures are built at once.
                            options.MaxDegreeOfParallelism = 20;

                            Parallel.For(0, filePaths.Count(), options, (i) =>
                            {
                                // Abort is checked per iteration; iterations already running
                                // finish and their pictures stay in the buffer.
                                if (!Aborted)
                                {
                                    try
                                    {
                                        // A failure here, for example an unreadable file, is
                                        // reported with its path and the other iterations go on.
                                        Picture p = new Picture(filePaths[i]);
                                        m_PictureDataBase.DelayedAddPicture(p);

                                        // For example, with 5 pictures stored before this folder,
                                        // 3 now buffered and 10 files in the folder, the report
                                        // reads 3 of 10.
                                        OnPictureAdded(new PictureModificationEvent(p));
                                       
                                        // The progress value is the count of stored plus buffered
                                        // pictures of this folder, not i. Iterations finish out of
                                        // order, so i would not climb steadily. The total is the
                                        // count for this folder only.
                                        OnReportProgress(new ProgressReportEvent("Loading Pictures", 
                                            m_PictureDataBase.NumberOfPictures() + m_PictureDataBase.NumberOfPicturesInBuffer - picturesBefore, 
                                            filePaths.Count()));
                                    }
                                    catch (Exception e)
                                    {                                        
                                        // Caught inside the lambda, so a bad file never surfaces
                                        // from Parallel.For as an AggregateException.
                                        OnFailure(new FailureEvent(Severity.Error, "Loading Picture : " + filePaths[i] + "!\n" + e.Message));
                                    }
                                }
                            });

                            // Runs only after every iteration has returned, including after an
                            // abort, so the buffered pictures of this folder are committed before
                            // the next folder starts.
                            m_PictureDataBase.FlushPictureBuffer();
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception outside the per-file catch, such as access denied while listing
                    // a top-level folder, ends the whole call and leaves the remaining directories
                    // unloaded.
                    OnFailure(new FailureEvent(Severity.Error, e.Message));
                }
                finally
                {
                    // Both flags are reset even after an exception, so later operations are not
                    // refused and do not start already aborted.
                    Aborted = false;
                    Busy = false;                    
                }
            }
            else
            {
                OnFailure(new FailureEvent(Severity.Warning, "The application is busy openning a directory!"));
            }
        }
        /**
        * @brief Saves the specified pictures in the specified folder
        * @param pictures Pictures to save
        * @param folderPath Where to store the picture files
        */
        public void SavePictures(IList<Picture> pictures, String folderPath)
        {
            // Copies each file under its own name into folderPath, overwriting existing files; two
            // pictures with the same file name from different folders end as one file holding the
            // later copy. The first failed copy stops the loop and is reported; a busy state
            // returns without any event.
            if (StartBusy())
            {
                try
                {
                    int count = 0;
                    foreach (Picture p in pictures)
                    {
                        if (!Aborted)
                        {
                            String output = Path.Combine(folderPath, Path.GetFileName(p.FilePath));
                            File.Copy(p.FilePath, output, true);
                            count++;
                            // count rises only for copied files, so after an abort the last report
                            // stays below the total.
                            OnReportProgress(new ProgressReportEvent("Save Pictures", count, pictures.Count));
                        }
                    }
                }
                catch (Exception e)
                {
                    OnFailure(new FailureEvent(Severity.Error, e.Message));
                }
                finally
                {
                    Aborted = false;
                    Busy = false;
                }
            }
        }
        /// <summary>
        /// Runs DetectObject with scaledImageSize on each picture one after another, under the same
        /// busy and abort rules as saving; the first exception ends the loop and is reported as an
        /// Error.
        /// </summary>
        public void DetectObjectsInPictures(IList<Picture> pictures, int scaledImageSize)
        {
            if (StartBusy())
            {
                try
                {
                    int i = 0;
                    foreach (Picture p in pictures)
                    {
                        if (!Aborted)
                        {
                            p.DetectObject(scaledImageSize);
                            i++;
                            OnReportProgress(new ProgressReportEvent("Detecting Objects in the picture", i, pictures.Count));
                        }
                    }
                }
                catch (Exception e)
                {
                    OnFailure(new FailureEvent(Severity.Error, e.Message));
                }
                finally
                {
                    Aborted = false;
                    Busy = false;
                }
            }
        }
        /**
        * @brief Resize and saves the specified pictures in the specified folder
        * @pictures Pictures to resize
        * @folderPath Where to store the resized images
        */
        public void ResizeAndSavePictures(IList<Picture> pictures, String folderPath, double resizeRatio)
        {            
            // Same busy, abort and failure pattern as SavePictures, but each picture is written at
            // a scaled size under a new name.
            if (StartBusy())
            {
                try
                {
                    int count = 0;
                    foreach (Picture p in pictures)
                    {
                        if (!Aborted)
                        {
                            // The product is clamped to at least 1 and then truncated: width 4000
                            // at 0.25 gives 1000, 1001 at 0.5 gives 500, and 3 at 0.1 gives 1.
                            int newWidth = (int)Math.Max(1, (p.Width * resizeRatio));
                            int newHeight = (int)Math.Max(1, (p.Height * resizeRatio));
                            // The name always ends in ".jpg" and carries the new size: "photo.png"
                            // at 4000x3000 with ratio 0.25 becomes "photo_1000x750.jpg".
                            String outputName = Path.Combine(folderPath, Path.GetFileNameWithoutExtension(p.FilePath) + "_" + newWidth + "x" + newHeight + ".jpg");
                            ImageProcessing.SaveImage(p.FilePath, outputName, newWidth, newHeight);
                            count++;
                            OnReportProgress(new ProgressReportEvent("Resize and Save Pictures", count, pictures.Count));
                        }
                    }
                }
                catch (Exception e)
                {
                    OnFailure(new FailureEvent(Severity.Error, e.Message));
                }
                finally
                {
                    Aborted = false;
                    Busy = false;
                }
            }
        }
        /*
        * @brief Gets the picture with the filename
        */
        public Picture GetPicture(String filename)
        {
            return m_PictureDataBase.GetPicture(filename);
        }
        /**
        * @brief Updates the picture in the DataBase 
        * @param picture picture to be replaced
        */
        public void UpdatePicture(Picture picture)
        {
            m_PictureDataBase.UpdatePicture(picture);
        }
        /*
        * @brief Removes the picture from the PIctureDataBase
        * @param selectedFileName file to be removed
        */
        public void RemovePicture(String selectedFileName)
        {
            // Removing the current picture clears the whole similar list too, since that list was
            // found for it. Otherwise only the matching similar selection and the first matching
            // list entry are dropped.
            if ((CurrentPicture != null) && (selectedFileName == CurrentPicture.FilePath))
            {
                CurrentPicture = null;
                SimilarPictures.Clear();
                OnSetTheCurrentPicture(new SetPictureEvent(null, null));
                OnCleanSimilarPictures();
            }
            else
            {
                if ((CurrentSimilarPicture != null) && (selectedFileName == CurrentSimilarPicture.FilePath))
                {
                    CurrentSimilarPicture = null;
                    OnSetTheCurrentSimilarPicture(new SetPictureEvent(null, null));
                }

                foreach (Picture similarPicture in SimilarPictures)
                {
                    if (similarPicture.FilePath == selectedFileName)
                    {
                        // The break must follow the Remove, because changing a List during foreach
                        // throws on the next iteration.
                        SimilarPictures.Remove(similarPicture);
                        OnSimilarPictureRemoved(new PictureModificationEvent(similarPicture));
                        break;
                    }
                }
            }

            // Fetched before removal so the event can carry the picture; PictureRemoved fires only
            // when the database reports that it removed one.
            Picture pic = m_PictureDataBase.GetPicture(selectedFileName);
            if (m_PictureDataBase.RemovePicture(selectedFileName))
            {
                OnPictureRemoved(new PictureModificationEvent(pic));
            }
        }
        /**
        * @brief Event fired for new picture
        * @param e picture event
        */
        void OnPictureAdded(PictureModificationEvent e)
        {
            // These helpers raise their event only when it has subscribers. A handler that throws
            // propagates into the calling operation, where its catch block may report it through
            // Failure.
            if (this.PictureAdded != null)
            {
                this.PictureAdded(this, e);
            }
        }
        /**
        * @brief Event fired for removing picture
        * @param e picture event
        */
        void OnPictureRemoved(PictureModificationEvent e)
        {
            if (this.PictureRemoved != null)
            {
                this.PictureRemoved(this, e);
            }
        }
        /**
        * @brief Event fired for clean similar pictures
        */
        void OnCleanSimilarPictures()
        {
            if (this.CleanSimilarPictures != null)
            {
                this.CleanSimilarPictures(this, new EventArgs());
            }
        }
        /**
        * @brief Event fired for clean pictures
        */
        void OnCleanPictures()
        {
            if (this.CleanPictures != null)
            {
                this.CleanPictures(this, new EventArgs());
            }
        }
        /**
        * @brief Event fired for new picture
        * @param e picture event
        */
        void OnSetTheCurrentPicture(SetPictureEvent e)
        {
            if (this.SetTheCurrentPicture != null)
            {
                this.SetTheCurrentPicture(this, e);
            }
        }
        /**
        * @brief Event fired for new similar picture
        * @param e picture event
        */
        void OnSetTheCurrentSimilarPicture(SetPictureEvent e)
        {
            if (this.SetTheCurrentSimilarPicture != null)
            {
                this.SetTheCurrentSimilarPicture(this, e);
            }
        }
        /**
        * @brief Event fired for new similar picture
        * @param e picture event
        */
        void OnSimilarPictureAdded(PictureModificationEvent e)
        {
            if (this.SimilarPictureAdded != null)
            {
                this.SimilarPictureAdded(this, e);
            }
        }
        /**
        * @brief Event fired for removed similar picture
        * @param e picture event
        */
        void OnSimilarPictureRemoved(PictureModificationEvent e)
        {
            if (this.SimilarPictureRemoved != null)
            {
                this.SimilarPictureRemoved(this, e);
            }
        }
        /**
        * @brief Event fired for reporting progress
        * @param e pogress event
        */
        void OnReportProgress(ProgressReportEvent e)
        {
            if (this.ReportProgress != null)
            {
                this.ReportProgress(this, e);
            }
        }
        /**
        * @brief Event fired for failure
        * @param e Failure event
        */
        void OnFailure(FailureEvent e)
        {
            if (this.Failure != null)
            {
                this.Failure(this, e);
            }
        }
        /**
        * @brief Event fired for busy state
        * @param busy : true if the application is busy
        */
        void OnSetBusy(Boolean busy)
        {
            if (this.ProcessIsBusy != null)
            {
                // Called from the Busy setter while m_Lock is held, so a handler on the same
                // thread can read the properties, but one waiting on another thread that needs the
                // lock blocks until the setter returns.
                this.ProcessIsBusy(this, new ProcessingEvent(busy));
            }
        }
    }
}
