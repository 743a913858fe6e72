// Stand-in for the maker's SemiconductorVisionAlgorithm library: the image wrapper, image
// writing and the stitching of a grid of images, with only the members that the wafer
// calibration page calls.
using System;
using System.IO;
using SemiconductorVisionAlgorithm.SemiParams;

namespace SemiconductorVisionAlgorithm.SemiParams
{
    /// <summary>
    /// An 8-bit grey image; Ptr holds its pixels (byte[]).
    /// </summary>
    public class Camera
    {
        public Camera()
        {
        }

        public Camera(int height, int width, string type, object ptr)
        {
            Height = height;
            Width = width;
            Type = type;
            Ptr = ptr;
        }

        public int Width { get; set; }

        public int Height { get; set; }

        public string Type { get; set; }

        public object Ptr { get; set; }
    }
}

namespace SemiconductorVisionAlgorithm.SemiCalib
{
    /// <summary>
    /// Calibration tools.
    /// </summary>
    public class CalibManager
    {
        /// <summary>
        /// Writes the image as an 8-bit grey PGM file.
        /// </summary>
        public void WriteImage(Camera image, string filePath)
        {
            using (var stream = File.Create(filePath))
            {
                byte[] header = System.Text.Encoding.ASCII.GetBytes($"P5\n{image.Width} {image.Height}\n255\n");
                stream.Write(header, 0, header.Length);
                var pixels = (byte[])image.Ptr;
                stream.Write(pixels, 0, pixels.Length);
            }
        }
    }
}

namespace SemiconductorVisionAlgorithm.SemiArithmeticWafer
{
    /// <summary>
    /// Wafer image arithmetic.
    /// </summary>
    public class SemiWafer
    {
        /// <summary>
        /// Stitches rows x columns images (row by row) that overlap by overlap pixels into one.
        /// </summary>
        public bool MosaicImage(ref Camera mosaic, Camera[] images, int rows, int columns, int overlap)
        {
            if (images.Length != rows * columns || images[0] == null)
            {
                return false;
            }
            int width = images[0].Width, height = images[0].Height;
            int stepX = width - overlap, stepY = height - overlap;
            int mosaicWidth = stepX * (columns - 1) + width, mosaicHeight = stepY * (rows - 1) + height;
            var pixels = new byte[mosaicWidth * mosaicHeight];
            for (int i = 0; i < images.Length; i++)
            {
                var source = (byte[])images[i].Ptr;
                int left = (i % columns) * stepX, top = (i / columns) * stepY;
                for (int y = 0; y < height; y++)
                {
                    Array.Copy(source, y * width, pixels, (top + y) * mosaicWidth + left, width);
                }
            }
            mosaic = new Camera(mosaicHeight, mosaicWidth, images[0].Type, pixels);
            return true;
        }
    }
}
