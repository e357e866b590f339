/*
 * Drives the presenter's jobs on pictures it has loaded from the base class's temporary folder:
 * refreshing, selecting a current or similar picture, copying, resizing, removing, object
 * detection and aborting. Most tests draw their files, open the folder so the presenter stores
 * them, run one job, and then check the files written to the out subfolder and the events that
 * PresenterTestBase recorded. The cascade test swaps the static HaarCascadeFile and puts it back
 * in a finally block, so later tests see the setting they started with.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Images;
using PictureFilterPresenter;
using Utilities;
using Xunit;

namespace PictureFilter.Tests
{
    public class PresenterJobsTests : PresenterTestBase
    {
        private readonly string m_Output;

        public PresenterJobsTests()
        {
            // Made inside the test folder, so the base class's Dispose removes it along with the
            // rest; Open does not read subfolders, so its files are never loaded as pictures.
            m_Output = Directory.CreateDirectory(Path.Combine(m_Folder, "out")).FullName;
        }

        /// <summary>
        /// Draws each name in red, opens the folder, then returns the stored Picture for each path
        /// in the order the names were given.
        /// </summary>
        private IList<Picture> OpenPictures(params string[] names)
        {
            var paths = names.Select(name => Draw(name, Color.Red)).ToList();
            Open();
            return paths.Select(path => m_Presenter.GetPicture(path)).ToList();
        }

        [Fact]
        public void RefreshShowsAFileAddedToALoadedFolder()
        {
            OpenPictures("one.jpg");
            string added = Draw("added.jpg", Color.Blue);

            // The folder was already loaded before added.jpg existed; the reload must both
            // announce it and store it.
            m_Presenter.ReloadDirectories(JpgAndPng, false, true);

            Assert.Contains(added, m_Added);
            Assert.NotNull(m_Presenter.GetPicture(added));
        }

        [Fact]
        public void SelectingAPictureCarriesItAndItsMetadataOrFailsForAnUnknownPath()
        {
            string path = OpenPictures("one.jpg")[0].FilePath;
            var selected = new List<SetPictureEvent>();
            m_Presenter.SetTheCurrentPicture += (s, e) => selected.Add(e);

            m_Presenter.SetCurrentPicture(path);
            // The unknown path was never drawn, so it comes after a valid selection to show that a
            // failed selection replaces it.
            m_Presenter.SetCurrentPicture(Path.Combine(m_Folder, "unknown.jpg"));

            Assert.Equal(path, selected[0].Picture.FilePath);
            // The first metadata entry must be the FilePath property holding the picture's path.
            Assert.Equal("FilePath", selected[0].ImageMetaData[0].PropertyName);
            Assert.Equal(path, selected[0].ImageMetaData[0].PropertyValue);
            // The unknown path still raises the event, but with no picture, a single Error failure
            // and the current picture reset to the empty string.
            Assert.Null(selected[1].Picture);
            Assert.Equal(Severity.Error, Assert.Single(m_Failures).Severity);
            Assert.Equal(string.Empty, m_Presenter.GetCurrentPicture());
        }

        [Fact]
        public void SelectingASimilarPictureCarriesIt()
        {
            string path = OpenPictures("one.jpg")[0].FilePath;
            SetPictureEvent selected = null;
            m_Presenter.SetTheCurrentSimilarPicture += (s, e) => selected = e;

            m_Presenter.SetCurrentSimilarPicture(path);

            Assert.Equal(path, selected.Picture.FilePath);
            Assert.Equal(path, m_Presenter.GetCurrentSimilarPicture());
        }

        [Fact]
        public void CopyAllCopiesEveryPictureWithProgress()
        {
            var pictures = OpenPictures("one.jpg", "two.png");
            // Drops the progress recorded while opening, so only the copy's reports are counted.
            m_Progress.Clear();

            m_Presenter.SavePictures(pictures, m_Output);

            // The PNG is compared byte for byte, so the copy must not re-encode it; the JPEG is
            // only checked to exist.
            Assert.Equal(File.ReadAllBytes(pictures[1].FilePath), File.ReadAllBytes(Path.Combine(m_Output, "two.png")));
            Assert.True(File.Exists(Path.Combine(m_Output, "one.jpg")));
            // One report per picture copied, with the finished count rising from 1 to 2.
            Assert.Equal(new[] { 1, 2 }, m_Progress.Select(p => p.FinishedSteps));
        }

        [Fact]
        public void ResizeAllSavesScaledJpegsNamedBySize()
        {
            var pictures = OpenPictures("one.jpg");

            // The default 40×30 drawing scaled by 0.5 gives 20×15, and the saved name carries that
            // size as one_20x15.jpg.
            m_Presenter.ResizeAndSavePictures(pictures, m_Output, 0.5);

            using (var resized = Image.FromFile(Path.Combine(m_Output, "one_20x15.jpg")))
            {
                Assert.Equal(new Size(20, 15), resized.Size);
            }
        }

        [Fact]
        public void ScaleAndSaveGivesTheAskedSizeAndKeepsAnUnaskedSide()
        {
            string source = Draw("one.bmp", Color.Red);
            string saved = Path.Combine(m_Output, "one_10x30.jpg");

            // The source is a 40×30 bitmap; asking for a width of 10 must give 10×30, so the
            // height is kept rather than scaled in proportion.
            ImageProcessing.SaveImage(source, saved, 10);

            using (var image = Image.FromFile(saved))
            {
                Assert.Equal(new Size(10, 30), image.Size);
            }
        }

        [Fact]
        public void RemovingAPictureDeletesItsRowAndAnnouncesIt()
        {
            string path = OpenPictures("one.jpg", "two.jpg")[0].FilePath;

            m_Presenter.RemovePicture(path);

            Assert.Null(m_Presenter.GetPicture(path));
            // Removal must delete the stored row and raise PictureRemoved exactly once, for that
            // path.
            Assert.Equal(new[] { path }, m_Removed);
        }

        [Fact]
        public void RemovingTheCurrentPictureClearsItAndItsSimilarOnes()
        {
            var pictures = OpenPictures("one.jpg", "two.jpg", "three.jpg");
            m_Presenter.SetCurrentPicture(pictures[0].FilePath);
            m_Presenter.SearchSimilarPictures(pictures[0], "PicturesInTheSameFolder");
            var removedSimilar = new List<string>();
            m_Presenter.SimilarPictureRemoved += (s, e) => removedSimilar.Add(e.Picture.FilePath);

            // Removing a picture from the similar list announces only that one and leaves exactly
            // one similar picture.
            m_Presenter.RemovePicture(pictures[1].FilePath);
            Assert.Equal(new[] { pictures[1].FilePath }, removedSimilar);
            Assert.Single(m_Presenter.SimilarPictures);

            // Removing the current picture clears the selection and empties the similar list.
            m_Presenter.RemovePicture(pictures[0].FilePath);
            Assert.Equal(string.Empty, m_Presenter.GetCurrentPicture());
            Assert.Empty(m_Presenter.SimilarPictures);
        }

        [Fact]
        public void DetectingObjectsGivesThePicturesHandedInTheirCounts()
        {
            // Draw puts a black block in the top-left third, so the white picture holds
            // dark-over-light edges while the black one stays uniform.
            string edge = Draw("edge.bmp", Color.White, 100, 100);
            string plain = Draw("plain.bmp", Color.Black, 100, 100);
            // Opened with a *.bmp filter because Open takes only JPEG and PNG.
            m_Presenter.AddPictureDirectory(new[] { m_Folder }, new List<string> { "*.bmp" }, false, true);
            var pictures = new List<Picture> { m_Presenter.GetPicture(edge), m_Presenter.GetPicture(plain) };
            string original = ImageProcessing.HaarCascadeFile;
            ImageProcessing.HaarCascadeFile = ObjectDetectionTests.m_Halves;
            try
            {
                m_Presenter.DetectObjectsInPictures(pictures, 100);
            }
            finally
            {
                ImageProcessing.HaarCascadeFile = original;
            }

            // The counts are written onto the very Picture objects passed in: one object for the
            // picture with the block, none for the uniform one.
            Assert.Single(pictures[0].ObjectDetected);
            Assert.Empty(pictures[1].ObjectDetected);
        }

        [Fact]
        public void AbortWhileBusyWarnsAndStopsTakingNewPictures()
        {
            var pictures = OpenPictures("one.jpg", "two.jpg", "three.jpg");
            // Aborting while no job runs must raise no failure.
            m_Presenter.Abort();
            Assert.Empty(m_Failures);
            // Each progress report aborts the job, so it stops after the first copy, leaving one
            // file and a single Warning.
            m_Presenter.ReportProgress += (s, e) => m_Presenter.Abort();

            m_Presenter.SavePictures(pictures, m_Output);

            Assert.Single(Directory.GetFiles(m_Output));
            Assert.Equal(Severity.Warning, Assert.Single(m_Failures).Severity);
        }
    }
}
