/*
 * System.Drawing helpers: LimitDimensions caps a size, ResizeImage draws an image into a new
 * bitmap of a given size, and SaveImage writes it, passing an encoder quality only for JPEG.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;

namespace Core.Helpers
{
    public static class ImageUtil
    {
        /// <summary>The size scaled down, keeping its proportions, so that neither side passes max.</summary>
        public static Size LimitDimensions(Size size, int max)
        {
            if (size.Width <= max && size.Height <= max)
                return size;
            // The longer side sets the scale, e.g. 4000×3000 with max 1000 gives 0.25 and so
            // 1000×750; each side is kept at least 1 pixel so a very thin image doesn't collapse
            // to zero.
            double scale = (double)max / Math.Max(size.Width, size.Height);
            return new Size(Math.Max(1, (int)Math.Round(size.Width * scale)), Math.Max(1, (int)Math.Round(size.Height * scale)));
        }

        public static Image ResizeImage(Image image, Size size, bool highQuality, bool keepTransparency)
        {
            var result = new Bitmap(size.Width, size.Height);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.InterpolationMode = highQuality ? InterpolationMode.HighQualityBicubic : InterpolationMode.Bilinear;
                // Without transparency the canvas is filled white first, so transparent areas of
                // the source come out white.
                if (!keepTransparency)
                    g.Clear(Color.White);
                g.DrawImage(image, 0, 0, size.Width, size.Height);
            }
            return result;
        }

        public static void SaveImage(Image image, string path, ImageFormat format, long quality)
        {
            ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == format.Guid);
            // For other formats, or when no JPEG encoder is found, the plain Save is used and
            // quality has no effect.
            if (format.Guid == ImageFormat.Jpeg.Guid && codec != null)
            {
                var parameters = new EncoderParameters(1);
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
                image.Save(path, codec, parameters);
            }
            else
                image.Save(path, format);
        }
    }
}
