/*
 * Tests how the presenter reads folders of pictures into its store and announces them, using the
 * temporary folder and recorded events of PresenterTestBase. They cover the extension filter and
 * the subfolder option, an unreadable file reported as an error, a dropped Picture table being
 * made again, and a reload that leaves out a file deleted from disk.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using PictureFilterPresenter;
using Xunit;

namespace PictureFilter.Tests
{
    public class LoadPicturesTests : PresenterTestBase
    {
        [Fact]
        public void OpenFolderStoresAndAnnouncesThePicturesOfTheCheckedTypes()
        {
            string jpg = Draw("one.jpg", Color.Red);
            string png = Draw("two.png", Color.Blue);
            Draw("other.bmp", Color.Green);
            string inSubFolder = Draw(Path.Combine("sub", "three.jpg"), Color.Yellow);
            string broken = Path.Combine(m_Folder, "broken.jpg");
            File.WriteAllText(broken, "not a picture");

            Open();

            // Sorted because the test does not rely on the order in which additions are announced.
            Assert.Equal(new[] { jpg, png }, m_Added.OrderBy(p => p));
            Assert.Equal(jpg, m_Presenter.GetPicture(jpg).FilePath);
            // The broken file is not stored; a single Error failure names its path.
            Assert.Null(m_Presenter.GetPicture(broken));
            var failure = Assert.Single(m_Failures);
            Assert.Equal(Severity.Error, failure.Severity);
            Assert.Contains(broken, failure.Message);
            Assert.Equal(2, m_Progress.Max(p => p.FinishedSteps));
            // Busy is raised once as true and once as false around the load.
            Assert.Equal(new[] { true, false }, m_Busy);

            m_Added.Clear();
            // The second open announces one.jpg and two.png again alongside the subfolder's
            // picture, so pictures already stored are announced anew.
            Open(readSubFolder: true);
            Assert.Equal(new[] { jpg, inSubFolder, png }, m_Added.OrderBy(p => p));
        }

        [Fact]
        public void OpenFolderMakesTheMissingPictureTable()
        {
            using (var session = Images.NHibernateHelper.OpenSession())
            {
                // Drops the table through the same session helper the presenter's store uses, so
                // the fresh presenter below must create it before it can store one.jpg.
                session.CreateSQLQuery("DROP TABLE Picture").ExecuteUpdate();
            }
            string jpg = Draw("one.jpg", Color.Red);

            var restarted = new PictureFilterPresenter.PictureFilterPresenter();
            restarted.AddPictureDirectory(new[] { m_Folder }, JpgAndPng, false, true);

            Assert.Equal(jpg, restarted.GetPicture(jpg).FilePath);
        }

        [Fact]
        public void ReloadAnnouncesTheStoredPicturesAndDropsDeletedOnes()
        {
            string kept = Draw("kept.jpg", Color.Red);
            string deleted = Draw("deleted.jpg", Color.Blue);
            Open();
            // The file is gone from disk but its row, stored by Open, remains.
            File.Delete(deleted);

            var restarted = new PictureFilterPresenter.PictureFilterPresenter();
            var announced = new System.Collections.Generic.List<string>();
            restarted.PictureAdded += (s, e) => announced.Add(e.Picture.FilePath);
            restarted.SetSearchDirectory(m_Folder);
            // A new presenter reading the stored rows for the search directory must announce only
            // the file still on disk and drop the deleted one from the store.
            restarted.LoadPictureRepository();

            Assert.Equal(new[] { kept }, announced);
            Assert.Null(restarted.GetPicture(deleted));
            Assert.NotNull(restarted.GetPicture(kept));
        }
    }
}
