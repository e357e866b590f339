/*
 * Runs ImageProcessing's detector on 100×100 pictures drawn with GDI+, using the halves cascade
 * from the data folder under the test's base directory. The tests check that the cascade finds the
 * drawn block once, near where it is, and finds nothing on a flat picture or on one that grows
 * darker downwards. They also check that setting an unreadable cascade file leaves the detector on
 * its default frontal-face file.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using Utilities;
using Xunit;

namespace PictureFilter.Tests
{
    /// <summary>
    /// Object detection through ImageProcessing (jobs 11 and 14). The detector is static, so every
    /// test puts the cascade file back as it found it.
    /// </summary>
    public class ObjectDetectionTests
    {
        /// <summary>
        /// The block the halves cascade looks for: upper half black, lower half white.
        /// </summary>
        private static readonly Rectangle m_Block = new Rectangle(30, 30, 40, 40);

        /// <summary>
        /// Internal so PresenterJobsTests can load the same cascade.
        /// </summary>
        internal static readonly string m_Halves = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "halves_cascade.xml");

        /// <summary>
        /// A white canvas with one filled area; Rectangle.Empty fills nothing, which gives a plain
        /// white picture.
        /// </summary>
        private static Bitmap Picture(Brush brush, Rectangle area)
        {
            var bitmap = new Bitmap(100, 100);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                graphics.FillRectangle(brush, area);
            }
            return bitmap;
        }

        private static Bitmap Pattern()
        {
            // Only the upper half of the block, from (30,30) to (70,50), is painted black; the
            // lower half stays white background.
            return Picture(Brushes.Black, new Rectangle(m_Block.X, m_Block.Y, m_Block.Width, m_Block.Height / 2));
        }

        [Fact]
        public void DetectFacesOpenCV_FindsCascadePatternOnlyWhereDrawn()
        {
            var original = ImageProcessing.HaarCascadeFile;
            try
            {
                ImageProcessing.HaarCascadeFile = m_Halves;

                using (var picture = Pattern())
                {
                    // Exactly one hit is allowed; its centre must lie in the block, and its width
                    // must be from 24 to 50 pixels, the block's 40 plus 10.
                    var found = Assert.Single(ImageProcessing.DetectFacesOpenCV(picture));
                    Assert.True(m_Block.Contains(found.X + found.Width / 2, found.Y + found.Height / 2), found.ToString());
                    Assert.InRange(found.Width, 24, m_Block.Width + 10);
                }
                // Plain: flat windows hold nothing. Darkening downwards: the stump's sign matters.
                using (var brush = new LinearGradientBrush(new Point(0, 0), new Point(0, 100), Color.White, Color.Black))
                using (var plain = Picture(Brushes.White, Rectangle.Empty))
                using (var gradient = Picture(brush, new Rectangle(0, 0, 100, 100)))
                {
                    Assert.Empty(ImageProcessing.DetectFacesOpenCV(plain));
                    Assert.Empty(ImageProcessing.DetectFacesOpenCV(gradient));
                }
            }
            finally
            {
                ImageProcessing.HaarCascadeFile = original;
            }
        }

        [Fact]
        public void HaarCascadeFile_BrokenFileFallsBackToDefaultDetector()
        {
            var original = ImageProcessing.HaarCascadeFile;
            // GetTempFileName creates an empty file and returns its path; the finally block
            // deletes it.
            var broken = Path.GetTempFileName();
            try
            {
                File.WriteAllText(broken, "not a cascade");
                // Setting the halves file first means the fallback assertion below cannot pass
                // merely because the detector was already on the default file.
                ImageProcessing.HaarCascadeFile = m_Halves;
                ImageProcessing.HaarCascadeFile = broken;

                Assert.EndsWith("haarcascade_frontalface_default.xml", ImageProcessing.HaarCascadeFile);
                using (var picture = Pattern())
                {
                    // The default face cascade finds nothing in the block, which shows the halves
                    // cascade is no longer in use.
                    Assert.Empty(ImageProcessing.DetectFacesOpenCV(picture));
                }
            }
            finally
            {
                ImageProcessing.HaarCascadeFile = original;
                File.Delete(broken);
            }
        }
    }
}
