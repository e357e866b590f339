using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using AForge.Imaging;
using AForge.Imaging.Filters;
using Emgu.CV;
using Emgu.CV.Structure;
using Image = System.Drawing.Image;

namespace Utilities
{
    public static class ImageProcessing
    {
	    /// <summary>
	    /// Calculates sharpness indicator (average saturation of the image after an edge-detection convolution).
	    /// </summary>
	    /// <param name="bitmap">Bitmap</param>
	    /// <returns></returns>
	    public static double ComputeSharpnessIndicator(Bitmap bitmap)
	    {
		    // Laplacian-style kernel: its weights sum to zero, so flat regions go to black and
		    // only edges keep colour, which is what the saturation average then measures.
		    var kernel = new int[,] {{1, 1, 1}, {1, -8, +1}, {1, 1, 1}};
		    var convolutionFilter = new Convolution(kernel);
		    // ApplyInPlace overwrites the caller's bitmap, so pass a copy if the original is still
		    // needed.
		    convolutionFilter.ApplyInPlace(bitmap);

		    var saturation = 0.0;
		    for (var i = 0; i < bitmap.Width; i++)
		    {
			    for (var j = 0; j < bitmap.Height; j++)
			    {
				    var pixel = bitmap.GetPixel(i, j);
				    saturation += Math.Abs(pixel.GetSaturation());
			    }
		    }

		    // Dividing by width and height gives a mean per pixel; a zero-sized bitmap yields NaN
		    // rather than an exception.
		    return (saturation) / bitmap.Width / bitmap.Height;
	    }

	    /// <summary>
	    /// Return the FFT image (in the form of a Bitmap) of an input image (in the form of a Bitmap).
	    /// </summary>
	    /// <param name="bitmap">Input image</param>
	    /// <returns></returns>
	    public static Bitmap Compute2DFFTBitmap(Bitmap bitmap)
	    {
		    // AForge's complex image needs a grayscale bitmap whose sides are powers of two, so
		    // other inputs make this conversion fail.
		    var complexImage = ImageConversion.BitmapToComplexImage(bitmap);
		    complexImage.ForwardFourierTransform();
		    return complexImage.ToBitmap();
	    }

	    /// <summary>
	    /// Saves images with a higher quality compared to Image.Save() method.
	    /// </summary>
	    /// <param name="imagePath">The path of the source image</param>
	    /// <param name="width">Width of new image (0 keeps the source width)</param>
	    /// <param name="height">Height of new image (0 keeps the source height)</param>
	    /// <param name="savedPath">The path of saved image</param>
	    public static void SaveImage(string imagePath, string savedPath, int width = 0, int height = 0)
        {
            using (var image = Image.FromFile(imagePath))
            {
                // Width and height are resolved separately, so giving only one changes the aspect
                // ratio instead of scaling proportionally.
                if (width <= 0) width = image.Width;
                if (height <= 0) height = image.Height;
                using (var newImage = new Bitmap(width, height))
                {
                    using (var graphics = Graphics.FromImage(newImage))
                    {
                        graphics.SmoothingMode = SmoothingMode.HighQuality;
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                        // SourceCopy writes source pixels without blending, so compositing quality
                        // has nothing to blend and can stay at HighSpeed.
                        graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                        graphics.DrawImage(image, new Rectangle(0, 0, width, height));
                    }
                    // Copying every property item keeps the source metadata, including any
                    // orientation tag, even though the pixels were resampled.
                    foreach (var propertyItem in image.PropertyItems)
                    {
                        newImage.SetPropertyItem(propertyItem);
                    }

                    // The file is always JPEG-encoded whatever extension savedPath has.
                    newImage.Save(savedPath, ImageFormat.Jpeg);
                }
            }
        }

        private static bool ThumbnailCallback()
        {
            return false;
        }


        /// <summary>
        /// Returns the folder of the executing assembly.
        /// </summary>
        private static string AssemblyDirectory
        {
            get
            {
                string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                var uriBuilder = new UriBuilder(codeBase);
                // CodeBase is a file URI with escaped characters such as %20, so it must be
                // unescaped before use as a path.
                string path = Uri.UnescapeDataString(uriBuilder.Path);
                return Path.GetDirectoryName(path);
            }
        }

        /// <summary>
        /// Default face detector
        /// </summary>
        private static string DEFAULT_FACE_DETECTOR = Path.Combine(AssemblyDirectory, @"ObjectDetector\haarcascade_frontalface_default.xml");
        /// <summary>
        /// This initialiser refers to DEFAULT_FACE_DETECTOR, so it must stay below that field:
        /// static fields initialise in text order.
        /// </summary>
        private static string m_FilePath = DEFAULT_FACE_DETECTOR;

        /// <summary>
        /// Gets or sets the Haar cascade file used for face detection.
        /// Falls back to the default face detector if the file cannot be loaded.
        /// </summary>
        public static string HaarCascadeFile
        {
            get { return m_FilePath; }
            set
            {
                try
                {
                    // The path is stored before loading, so a missing file changes the reported
                    // path while the previous detector stays active.
                    m_FilePath = value;
                    if (File.Exists(m_FilePath))
                    {
                        m_OpenCVDetector = new HaarCascade(m_FilePath);
                    }
                }
                catch (Exception)
                {
                    try
                    {
                        // On a load failure both the path and the detector revert to the default
                        // cascade; if that also fails, the old detector is kept.
                        m_FilePath = DEFAULT_FACE_DETECTOR;
                        m_OpenCVDetector = new HaarCascade(DEFAULT_FACE_DETECTOR);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// OpenCV face detector
        /// </summary>
        private static HaarCascade m_OpenCVDetector = new HaarCascade(DEFAULT_FACE_DETECTOR);

        /// <summary>
        /// Detect faces with OpenCV (Viola and Jones) algorithm.
        /// </summary>
        /// <param name="bitmap">Input image, converted to grayscale for detection</param>
        /// <param name="scaling">Scale factor of the detection window</param>
        /// <returns>rectangles representing the faces</returns>
        public static List<Rectangle> DetectFacesOpenCV(Bitmap bitmap, float scaling = 1.2f)
        {
            // the actual face detection happens here:
            if (m_OpenCVDetector != null)
            {
                using (var image = new Image<Gray, byte>(bitmap))
                {
                    image._EqualizeHist();
                    // The 10 neighbours and 10x10 minimum size drop small or weakly supported
                    // hits; Size(0,0) sets no upper bound on face size.
                    MCvAvgComp[] faces = m_OpenCVDetector.Detect(image, scaling, 10, Emgu.CV.CvEnum.HAAR_DETECTION_TYPE.DO_CANNY_PRUNING, new Size(10, 10), new Size(0, 0));
                    var rectangles = new List<Rectangle>();
                    foreach (var face in faces)
                        rectangles.Add(new Rectangle(face.rect.Left, face.rect.Top, face.rect.Width, face.rect.Height));

                    // The list is empty, not null, when no face is found.
                    return rectangles;
                }
            }
            else
            {
                throw new Exception("There is no valid object detector!");
            }
        }
    }
}
