/*
 * Gives each presenter test a new folder under the temporary path, a presenter with its events
 * hooked, and lists that record what it announces. Tests draw pictures with Draw, open the folder
 * with Open and read the lists; Dispose deletes the folder with all its files and subfolders. The
 * assembly attribute stops tests from running in parallel, since they share static state such as
 * HaarCascadeFile and a store that a second presenter can read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PictureFilter.Tests
{
    /// <summary>
    /// A presenter as MainWindow makes it, over a fresh folder of pictures, with what it announces
    /// recorded.
    /// </summary>
    public abstract class PresenterTestBase : IDisposable
    {
        /// <summary>
        /// The Open filter; .bmp files are left out unless a test passes its own filter.
        /// </summary>
        protected static readonly List<string> JpgAndPng = new List<string> { "*.jpg", "*.png" };

        /// <summary>
        /// A GUID in "N" form gives each test instance its own folder name.
        /// </summary>
        protected readonly string m_Folder = Path.Combine(Path.GetTempPath(), "pf-" + Guid.NewGuid().ToString("N"));
        protected readonly PictureFilterPresenter.PictureFilterPresenter m_Presenter = new PictureFilterPresenter.PictureFilterPresenter();
        protected readonly List<string> m_Added = new List<string>();
        protected readonly List<string> m_Removed = new List<string>();
        protected readonly List<PictureFilterPresenter.FailureEvent> m_Failures = new List<PictureFilterPresenter.FailureEvent>();
        protected readonly List<PictureFilterPresenter.ProgressReportEvent> m_Progress = new List<PictureFilterPresenter.ProgressReportEvent>();
        protected readonly List<bool> m_Busy = new List<bool>();

        protected PresenterTestBase()
        {
            Directory.CreateDirectory(m_Folder);
            // Additions, failures and progress take a lock on their list, so events raised at the
            // same time cannot corrupt it; removals and busy changes are added without one.
            m_Presenter.PictureAdded += (s, e) => { lock (m_Added) m_Added.Add(e.Picture.FilePath); };
            m_Presenter.PictureRemoved += (s, e) => m_Removed.Add(e.Picture.FilePath);
            m_Presenter.Failure += (s, e) => { lock (m_Failures) m_Failures.Add(e); };
            m_Presenter.ReportProgress += (s, e) => { lock (m_Progress) m_Progress.Add(e); };
            m_Presenter.ProcessIsBusy += (s, e) => m_Busy.Add(e.Busy);
        }

        /// <summary>
        /// Draws a picture of one colour with a darker block, in the format its extension names.
        /// </summary>
        protected string Draw(string name, Color color, int width = 40, int height = 30)
        {
            string path = Path.Combine(m_Folder, name);
            // Lets names with a subfolder, such as sub/three.jpg, be drawn; an existing folder is
            // left as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var bitmap = new Bitmap(width, height))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(color);
                // Integer division sizes the block, so 40×30 gives a 13×10 block at the origin.
                graphics.FillRectangle(Brushes.Black, 0, 0, width / 3, height / 3);
                // The extension is compared case-sensitively, and any extension other than .png or
                // .bmp is saved as JPEG.
                var format = Path.GetExtension(path) == ".png" ? ImageFormat.Png
                    : Path.GetExtension(path) == ".bmp" ? ImageFormat.Bmp : ImageFormat.Jpeg;
                bitmap.Save(path, format);
            }
            return path;
        }

        /// <summary>
        /// Opens the test folder as the Browse button does.
        /// </summary>
        protected void Open(bool readSubFolder = false)
        {
            m_Presenter.AddPictureDirectory(new[] { m_Folder }, JpgAndPng, readSubFolder, true);
        }

        public void Dispose()
        {
            // Recursive, so the out and sub folders go too.
            Directory.Delete(m_Folder, true);
        }
    }
}
