/*
 * Tests similarity searches and colour histograms over red bitmaps drawn into the test folder by
 * the shared base class. Each test draws its pictures first and then loads them through the
 * presenter. Only then does it look up a picture with GetPicture and compare it with the others.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Images;
using Utilities;
using Xunit;

namespace PictureFilter.Tests
{
    public class SimilarPicturesTests : PresenterTestBase
    {
        /// <summary>
        /// Fixed base time, so each picture's last-write time is a known offset in seconds from it.
        /// </summary>
        private static readonly DateTime Shot = new DateTime(2021, 6, 5, 12, 0, 0);

        private string DrawShot(string name, int width, int height, int seconds)
        {
            string path = Draw(name, Color.Red, width, height);
            // The date search compares against this timestamp, so the seconds offset sets which
            // pictures fall inside the tolerance.
            File.SetLastWriteTime(path, Shot.AddSeconds(seconds));
            return path;
        }

        [Theory]
        [InlineData("SimilarPicturesInFileSize", "copy")]
        [InlineData("SimilarPicturesInFileName", "holiday_beach")]
        [InlineData("SimilarPictureInDateTime", "copy holiday_beach")]
        [InlineData("PicturesInTheSameFolder", "holiday_beach other")]
        [InlineData("Diabled", "")]
        public void EachSearchFindsItsMatchesButNotThePictureItself(string method, string expected)
        {
            // Same colour and size as holiday gives copy an equal file size. The offsets are 15,
            // 16 and -15 seconds, so with tolerance 15 the date search takes holiday_beach and
            // copy but not other.
            string holiday = DrawShot("holiday.bmp", 40, 30, 0);
            DrawShot("holiday_beach.bmp", 41, 30, 15);
            DrawShot("other.bmp", 41, 31, 16);
            // copy sits in a subfolder, which keeps it out of the same-folder result.
            DrawShot(Path.Combine("sub", "copy.bmp"), 40, 30, -15);
            m_Presenter.AddPictureDirectory(new[] { m_Folder }, new List<string> { "*.bmp" }, true, true);
            var found = new List<string>();
            // The expected strings show FileName holds only the bare name, without folder or
            // extension.
            m_Presenter.SimilarPictureAdded += (s, e) => found.Add(e.Picture.FileName);

            m_Presenter.SearchSimilarPictures(m_Presenter.GetPicture(holiday), method, 15);

            Assert.Equal(expected, string.Join(" ", found.OrderBy(n => n)));
            // The event must fire in the same order as the SimilarPictures list is filled.
            Assert.Equal(found, m_Presenter.SimilarPictures.Select(p => p.FileName));
            // An unknown method name must throw exactly Exception, not a subclass.
            Assert.Throws<Exception>(() => m_Presenter.SearchSimilarPictures(m_Presenter.GetPicture(holiday), "ByLocation"));
        }

        [Fact]
        public void StoredHistogramsMatchACopyAndNotAnotherPicture()
        {
            string red = Draw("red.png", Color.Red);
            File.Copy(red, Path.Combine(m_Folder, "copy.png"));
            Draw("grey.png", Color.FromArgb(120, 130, 140));
            Draw("blue.png", Color.Blue);
            // Loads the drawn files so that GetPicture can return them with histograms filled.
            Open();

            Picture picture = m_Presenter.GetPicture(red);
            Func<string, bool> similar = name =>
            {
                Picture other = m_Presenter.GetPicture(Path.Combine(m_Folder, name));
                // A picture counts as similar only if all three channels score above 0.9. Grey
                // differs in every channel and blue differs in red and blue.
                return Histogram.CompareHistogram(picture.BlueHistogram, other.BlueHistogram) > 0.9
                    && Histogram.CompareHistogram(picture.GreenHistogram, other.GreenHistogram) > 0.9
                    && Histogram.CompareHistogram(picture.RedHistogram, other.RedHistogram) > 0.9;
            };

            Assert.True(similar("copy.png"));
            Assert.False(similar("grey.png"));
            Assert.False(similar("blue.png"));
        }
    }
}
