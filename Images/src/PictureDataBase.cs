/*
 * Keeps Picture records in a PictureRepository, along with the list of directories they came from.
 * Most calls that change or fetch records take m_PictureDataBaseLock, so repository work from
 * parallel callers is serialised; Pictures and the Find queries call the repository without it.
 * Pictures can be added straight away, or through a buffer that is written in batches of 200 and
 * needs FlushPictureBuffer at the end. The constructor taking directories ensures the schema,
 * scans each directory recursively and loads the matching files in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Images
{
    public class PictureDataBase
    {
        private Object m_PictureDataBaseLock = new Object();
        private PictureRepository m_PictureRepository = new PictureRepository();

        //Remove all pictures from the DB
        public void CleanPictures()
        {
            // DeleteAll runs outside the lock, and only clearing the directory list is locked. The
            // picture buffer is left as it is.
            m_PictureRepository.DeleteAll();
            lock (m_PictureDataBaseLock)
            {
                m_SearchDirectories.Clear();
            }
        }

        public IEnumerable<Picture> Pictures 
        {
            get
            {
                return m_PictureRepository.AllPictures();
            }
        }

        public Picture GetPicture(string file)
        {
            lock (m_PictureDataBaseLock)
            {
                return m_PictureRepository.GetPictureByFilePath(file);
            }
        }

        /// <summary>
        /// Directories recorded for the stored pictures, read and changed under
        /// m_PictureDataBaseLock.
        /// </summary>
        IList<string> m_SearchDirectories = new List<string>();

        public void AddSearchDirectory(string dir)
        {
            lock (m_PictureDataBaseLock)
            {
                m_SearchDirectories.Add(dir);
            }
        }

        public void SetSearchDirectory(string dir)
        {
            lock (m_PictureDataBaseLock)
            {
                m_SearchDirectories.Clear();
                m_SearchDirectories.Add(dir);
            }
        }

        public string SearchDirectoriesInString
        {
            get
            {
                lock (m_PictureDataBaseLock)
                {
                    // Each entry is followed by "; ", so {"a", "b"} gives "a; b; " and an empty
                    // list gives an empty string.
                    String allDir = string.Empty;
                    foreach (var dir in m_SearchDirectories)
                    {
                        allDir += dir + "; ";
                    }
                    return allDir;
                }
            }
        }
        //Get Database Search Directories
        public IEnumerable<String> SearchDirectories
        {
            get
            {
                lock (m_PictureDataBaseLock)
                {
                    // Returns the list itself, not a copy, so later additions show through it.
                    return m_SearchDirectories;
                }
            }
        }

        /// <summary>
        /// Pictures waiting until DelayedAddPicture reaches the batch size or FlushPictureBuffer is
        /// called.
        /// </summary>
        IList<Picture> m_PictureBuffer = new List<Picture>();
        
        /// <summary>
        /// Add Picture to database
        /// </summary>
        /// <param name="picture">Picture to be add</param>
        /// <returns>Success ?</returns>
        public bool AddPicture(Picture picture)
        {
            lock (m_PictureDataBaseLock)
            {
                // Returns true whenever it returns; a repository failure surfaces as an exception
                // instead.
                m_PictureRepository.Add(picture);
                return true;
            }
        }

        public int NumberOfPicturesInBuffer
        {
            get
            {
                lock (m_PictureDataBaseLock)
                {
                    return m_PictureBuffer.Count;
                }
            }
        }
        
        public bool DelayedAddPicture(Picture picture)
        {
            lock (m_PictureDataBaseLock)
            {
                m_PictureBuffer.Add(picture);
                // Every 200th buffered picture writes the batch: 450 calls write 200, then 200
                // more, leaving 50 until FlushPictureBuffer.
                if (m_PictureBuffer.Count >= 200)
                {
                    m_PictureRepository.Add(m_PictureBuffer);
                    m_PictureBuffer.Clear();
                }
                return true;
            }
        }

        public void FlushPictureBuffer()
        {
            lock (m_PictureDataBaseLock)
            {
                // Writes whatever is buffered, even an empty list, and then clears it.
                m_PictureRepository.Add(m_PictureBuffer);
                m_PictureBuffer.Clear();
            }
        }

        public bool AddPictures(IEnumerable<Picture> pictures)
        {
            lock (m_PictureDataBaseLock)
            {
                m_PictureRepository.Add(pictures);
                return true;
            }
        }

        //Build the database
        public PictureDataBase(IEnumerable<string> directories)
        {
            // Creates missing tables, without dropping existing data, before any picture is added.
            NHibernateHelper.LoadNHibernateCfg(false);
            foreach (String dir in directories)
            {
                if (Directory.Exists(dir))
                {
                    foreach (var pattern in Picture.SupportedPictures)
                    {
                        // Each pattern is searched separately in the directory and all its
                        // subdirectories; a directory with no matching file is not recorded.
                        var filePaths = Directory.GetFiles(dir, pattern,
                                            SearchOption.AllDirectories);

                        // Added once, however many file patterns match.
                        if (filePaths.Length > 0 && !m_SearchDirectories.Contains(dir))
                        {
                            m_SearchDirectories.Add(dir);
                        }
                        // Pictures are built concurrently, while AddPicture's lock serialises the
                        // inserts. An exception from AddPicture ends the loop and is thrown
                        // wrapped in an AggregateException.
                        Parallel.For(0, filePaths.Count(), //run in parallel
                                    i => 
                                        {
                                            Picture pic;
                                            try
                                            {
                                                pic = new Picture(filePaths[i]);
                                            }
                                            catch (Exception)
                                            {
                                                //ignore bad file
                                                return;
                                            }
                                            // A database failure is not a bad file: it reaches
                                            // the caller.
                                            AddPicture(pic);
                                        });
                    }
                }  
            }
        }

        public PictureDataBase()
        {
            // Only ensures the schema; the search directory list starts empty and is filled by
            // AddSearchDirectory or SetSearchDirectory.
            NHibernateHelper.LoadNHibernateCfg(false);
        }

        public int NumberOfPictures()
        {
            lock (m_PictureDataBaseLock)
            {
                try
                {
                    // Any repository failure is reported as zero pictures.
                    return m_PictureRepository.Count();
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        public bool RemovePicture(string filePath)
        {
            lock (m_PictureDataBaseLock)
            {
                return m_PictureRepository.Delete(filePath);
            }
        }

        public bool RemovePicture(IEnumerable<Picture> pictures)
        {
            lock (m_PictureDataBaseLock)
            {
                return m_PictureRepository.Delete(pictures);
            }
        }

        public void UpdatePicture(Picture pic)
        {
            lock (m_PictureDataBaseLock)
            {
                m_PictureRepository.Update(pic);
            }
        }

        //Specific Query

        /// <summary>
        /// Find Pictures of the same size
        /// </summary>
        /// <returns>Collection of the same size pictures</returns>
        public IEnumerable<Picture> FindPicturesOfTheSameSize(Picture pic)
        {
            // The matching rules for these queries are in PictureRepository; like Pictures, they
            // run without the lock.
            return m_PictureRepository.GetPicturesWithSimilarFileSize(pic);
        }

        /// <summary>
        /// Find Pictures with similar name
        /// </summary>
        /// <returns>Pictures of the same name</returns>
        public IEnumerable<Picture> FindPicturesOfSimilarNames(Picture pic)
        {
            return m_PictureRepository.GetPicturesWithSimilarFileName(pic);
        }

        /// <summary>
        /// Find Pictures of close creation date
        /// </summary>
        public IEnumerable<Picture> FindPicturesOfCloseCreationDate(Picture pic, int seconds)
        {
            return m_PictureRepository.GetPicturesOfCloseCreateDateTime(pic, seconds);
        }

        /// <summary>
        /// Find Pictures in the same folder as the given picture
        /// </summary>
        /// <returns>Collection of pictures in the same folder</returns>
        public IEnumerable<Picture> FindPicturesInTheSameFolder(Picture pic)
        {
            return m_PictureRepository.GetPicturesInTheSameFolder(pic);
        }
    }
}
