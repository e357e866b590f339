// Stand-in for Emgu CV's HaarCascade (Emgu CV is served by no registry here): a small Viola-Jones detector.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    /// <summary>
    /// A Viola-Jones object detector: a cascade of boosted stages of Haar-feature stumps, read
    /// from an OpenCV cascade XML file (type "opencv-cascade-classifier", BOOST, HAAR).
    /// </summary>
    public class HaarCascade
    {
        /// <summary>
        /// One weak classifier: a feature compared with a threshold, giving one of two leaf values.
        /// </summary>
        private sealed class Stump
        {
            public int Feature;
            public double Threshold;
            public double Below;
            public double Above;
        }

        /// <summary>
        /// One stage: passes when the sum of its stumps' leaf values reaches the threshold.
        /// </summary>
        private sealed class Stage
        {
            public double Threshold;
            public Stump[] Stumps;
        }

        /// <summary>
        /// Haar feature: weighted rectangles in the unscaled window.
        /// </summary>
        private sealed class Feature
        {
            public Rectangle[] Rects;
            public double[] Weights;
        }

        /// <summary>
        /// Grouping tolerance for similar hits, relative to their size.
        /// </summary>
        private const double GROUP_EPS = 0.2;

        private readonly Size m_WindowSize;
        private readonly Stage[] m_Stages;
        private readonly Feature[] m_Features;

        /// <summary>
        /// Loads a cascade.
        /// </summary>
        /// <param name="fileName">Cascade XML file</param>
        /// <exception cref="Exception">The file is missing, unreadable or not a cascade of stumps on upright Haar features</exception>
        public HaarCascade(string fileName)
        {
            var document = new XmlDocument();
            document.Load(fileName);
            var cascade = document.SelectSingleNode("/opencv_storage/*[@type_id='opencv-cascade-classifier']");
            if (cascade == null || Text(cascade, "stageType") != "BOOST" || Text(cascade, "featureType") != "HAAR")
                throw new InvalidDataException(fileName + " is no BOOST cascade of HAAR features.");
            m_WindowSize = new Size(int.Parse(Text(cascade, "width")), int.Parse(Text(cascade, "height")));

            var features = new List<Feature>();
            foreach (XmlNode node in cascade.SelectNodes("features/_"))
            {
                var tilted = node.SelectSingleNode("tilted");
                if (tilted != null && tilted.InnerText.Trim() != "0")
                    throw new NotSupportedException("Tilted features are not supported.");
                var rects = node.SelectNodes("rects/_").Cast<XmlNode>().Select(rect => Numbers(rect.InnerText)).ToArray();
                features.Add(new Feature
                {
                    Rects = rects.Select(r => new Rectangle((int)r[0], (int)r[1], (int)r[2], (int)r[3])).ToArray(),
                    Weights = rects.Select(r => r[4]).ToArray()
                });
            }
            m_Features = features.ToArray();

            var stages = new List<Stage>();
            foreach (XmlNode node in cascade.SelectNodes("stages/_"))
            {
                var stumps = new List<Stump>();
                foreach (XmlNode weak in node.SelectNodes("weakClassifiers/_"))
                {
                    // internalNodes "left right featureIndex threshold"; children <= 0 are leaves.
                    var split = Numbers(Text(weak, "internalNodes"));
                    var leaves = Numbers(Text(weak, "leafValues"));
                    if (split.Length != 4 || split[0] > 0 || split[1] > 0 || -split[0] >= leaves.Length
                        || -split[1] >= leaves.Length || split[2] < 0 || split[2] >= m_Features.Length)
                        throw new InvalidDataException("Only stumps on listed features are supported.");
                    stumps.Add(new Stump
                    {
                        Feature = (int)split[2],
                        Threshold = split[3],
                        Below = leaves[(int)-split[0]],
                        Above = leaves[(int)-split[1]]
                    });
                }
                stages.Add(new Stage { Threshold = double.Parse(Text(node, "stageThreshold"), CultureInfo.InvariantCulture), Stumps = stumps.ToArray() });
            }
            if (stages.Count == 0)
                throw new InvalidDataException(fileName + " has no stages.");
            m_Stages = stages.ToArray();
        }

        /// <summary>
        /// Finds objects: slides the cascade's window over the image at growing sizes and groups
        /// overlapping hits.
        /// </summary>
        /// <param name="image">Grey image</param>
        /// <param name="scaleFactor">Growth of the window from one size to the next (above 1)</param>
        /// <param name="minNeighbors">Fewest hits a group needs to count as an object</param>
        /// <param name="flag">Detection option; Canny pruning is only a speed-up and is ignored</param>
        /// <param name="minSize">Smallest window size</param>
        /// <param name="maxSize">Largest window size; 0 by 0 for no limit</param>
        /// <returns>One averaged rectangle per object found</returns>
        public MCvAvgComp[] Detect(Image<Gray, byte> image, double scaleFactor, int minNeighbors,
            HAAR_DETECTION_TYPE flag, Size minSize, Size maxSize)
        {
            if (scaleFactor <= 1)
                throw new ArgumentOutOfRangeException("scaleFactor");

            // Integral images of the values and of their squares, one row and column larger.
            int width = image.Width, height = image.Height, stride = width + 1;
            var data = image.Data;
            var sums = new long[stride * (height + 1)];
            var squares = new long[stride * (height + 1)];
            for (var y = 0; y < height; y++)
            {
                long rowSum = 0, rowSquares = 0;
                for (var x = 0; x < width; x++)
                {
                    int value = data[y * width + x];
                    rowSum += value;
                    rowSquares += value * value;
                    var i = (y + 1) * stride + x + 1;
                    sums[i] = sums[i - stride] + rowSum;
                    squares[i] = squares[i - stride] + rowSquares;
                }
            }

            var hits = new List<Rectangle>();
            for (var scale = 1.0; ; scale *= scaleFactor)
            {
                var window = new Size((int)Math.Round(m_WindowSize.Width * scale), (int)Math.Round(m_WindowSize.Height * scale));
                if (window.Width > width || window.Height > height
                    || (!maxSize.IsEmpty && (window.Width > maxSize.Width || window.Height > maxSize.Height)))
                    break;
                if (window.Width >= minSize.Width && window.Height >= minSize.Height)
                    Scan(sums, squares, stride, height, scale, window, hits);
            }
            return Group(hits, minNeighbors);
        }

        /// <summary>
        /// Runs the cascade on every window of one size and adds the windows that pass all stages.
        /// </summary>
        private void Scan(long[] sums, long[] squares, int stride, int height, double scale, Size window, List<Rectangle> hits)
        {
            // Each feature rectangle scaled to the window, as four corner offsets into the integral
            // images, with its weight scaled back by unscaled area / scaled area so that every
            // feature value is in units of the unscaled window.
            var offsets = new int[m_Features.Length][];
            var weights = new double[m_Features.Length][];
            for (var f = 0; f < m_Features.Length; f++)
            {
                var rects = m_Features[f].Rects;
                offsets[f] = new int[rects.Length * 4];
                weights[f] = new double[rects.Length];
                for (var r = 0; r < rects.Length; r++)
                {
                    var scaled = Scale(rects[r], scale, window);
                    Corners(scaled, stride, offsets[f], r * 4);
                    weights[f][r] = m_Features[f].Weights[r] * rects[r].Width * rects[r].Height / (scaled.Width * scaled.Height);
                }
            }

            // OpenCV's normalisation: a feature value divided by the area and grey-level deviation
            // of the window less a one-pixel border is compared with the threshold; here the
            // threshold is multiplied instead, with the unscaled area as the values are unscaled.
            var border = new Rectangle(1, 1, m_WindowSize.Width - 2, m_WindowSize.Height - 2);
            var normRect = Scale(border, scale, window);
            var normCorners = new int[4];
            Corners(normRect, stride, normCorners, 0);
            double normArea = normRect.Width * normRect.Height;
            double unscaledArea = border.Width * border.Height;

            var step = Math.Max(2, (int)Math.Round(scale));
            for (var y = 0; y + window.Height <= height; y += step)
            {
                for (var x = 0; x + window.Width <= stride - 1; x += step)
                {
                    var origin = y * stride + x;
                    var mean = RectSum(sums, origin, normCorners, 0) / normArea;
                    var variance = RectSum(squares, origin, normCorners, 0) / normArea - mean * mean;
                    // A flat window holds no object; normalising by a made-up deviation would
                    // let stray pixels in its border pass, so it is rejected.
                    if (variance > 0 && Passes(sums, origin, offsets, weights, unscaledArea * Math.Sqrt(variance)))
                        hits.Add(new Rectangle(x, y, window.Width, window.Height));
                }
            }
        }

        /// <summary>
        /// Whether a window passes every stage.
        /// </summary>
        private bool Passes(long[] sums, int origin, int[][] offsets, double[][] weights, double limit)
        {
            foreach (var stage in m_Stages)
            {
                var total = 0.0;
                foreach (var stump in stage.Stumps)
                {
                    var corners = offsets[stump.Feature];
                    var featureWeights = weights[stump.Feature];
                    var value = 0.0;
                    for (var r = 0; r < featureWeights.Length; r++)
                        value += featureWeights[r] * RectSum(sums, origin, corners, r * 4);
                    total += value < stump.Threshold * limit ? stump.Below : stump.Above;
                }
                if (total < stage.Threshold)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Groups similar hits and keeps one averaged rectangle for each group of at least
        /// minNeighbors hits.
        /// </summary>
        private static MCvAvgComp[] Group(List<Rectangle> hits, int minNeighbors)
        {
            var parents = Enumerable.Range(0, hits.Count).ToArray();
            for (var i = 0; i < hits.Count; i++)
            {
                for (var j = 0; j < i; j++)
                {
                    if (Similar(hits[i], hits[j]))
                        parents[Root(parents, i)] = Root(parents, j);
                }
            }

            return Enumerable.Range(0, hits.Count)
                .GroupBy(i => Root(parents, i))
                .Where(group => group.Count() >= minNeighbors)
                .Select(group => new MCvAvgComp
                {
                    rect = new Rectangle(
                        (int)Math.Round(group.Average(i => hits[i].X)),
                        (int)Math.Round(group.Average(i => hits[i].Y)),
                        (int)Math.Round(group.Average(i => hits[i].Width)),
                        (int)Math.Round(group.Average(i => hits[i].Height)))
                })
                .ToArray();
        }

        /// <summary>
        /// Whether two hits differ on every side by at most GROUP_EPS of their mean smaller side.
        /// </summary>
        private static bool Similar(Rectangle a, Rectangle b)
        {
            var delta = GROUP_EPS * (Math.Min(a.Width, b.Width) + Math.Min(a.Height, b.Height)) * 0.5;
            return Math.Abs(a.X - b.X) <= delta && Math.Abs(a.Y - b.Y) <= delta
                && Math.Abs(a.Right - b.Right) <= delta && Math.Abs(a.Bottom - b.Bottom) <= delta;
        }

        private static int Root(int[] parents, int i)
        {
            while (parents[i] != i)
                i = parents[i] = parents[parents[i]];
            return i;
        }

        /// <summary>
        /// Scales a rectangle of the unscaled window, kept inside the scaled window despite rounding.
        /// </summary>
        private static Rectangle Scale(Rectangle rect, double scale, Size window)
        {
            int x = (int)Math.Round(rect.X * scale), y = (int)Math.Round(rect.Y * scale);
            return new Rectangle(x, y, Math.Min((int)Math.Round(rect.Width * scale), window.Width - x),
                Math.Min((int)Math.Round(rect.Height * scale), window.Height - y));
        }

        /// <summary>
        /// Writes the integral-image offsets of a rectangle's corners (top left, top right,
        /// bottom left, bottom right) relative to the window origin.
        /// </summary>
        private static void Corners(Rectangle rect, int stride, int[] offsets, int at)
        {
            offsets[at] = rect.Y * stride + rect.X;
            offsets[at + 1] = rect.Y * stride + rect.Right;
            offsets[at + 2] = rect.Bottom * stride + rect.X;
            offsets[at + 3] = rect.Bottom * stride + rect.Right;
        }

        private static long RectSum(long[] integral, int origin, int[] offsets, int at)
        {
            return integral[origin + offsets[at + 3]] - integral[origin + offsets[at + 1]]
                - integral[origin + offsets[at + 2]] + integral[origin + offsets[at]];
        }

        private static string Text(XmlNode node, string name)
        {
            var child = node.SelectSingleNode(name);
            if (child == null)
                throw new InvalidDataException("Missing " + name + ".");
            return child.InnerText.Trim();
        }

        private static double[] Numbers(string text)
        {
            return text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                .Select(word => double.Parse(word, NumberStyles.Float, CultureInfo.InvariantCulture))
                .ToArray();
        }
    }
}
