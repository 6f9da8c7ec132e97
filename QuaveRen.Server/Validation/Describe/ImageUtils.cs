/*
 * Image helpers for descriptors: decoding bytes into a GDI+ image, sizing thumbnails, and mapping
 * between image formats and MIME types. JPEG is the fallback in both mapping directions.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace QuaveRen.Server.Validation.Describe
{
    public class ImageUtils
    {
        public static Image CreateImage(byte[] data)
        {
            // The stream must stay open for the lifetime of the image, so it is not disposed here.
            var imageStream = new MemoryStream(data);
            return Image.FromStream(imageStream);
        }

        /// <summary>
        /// Scales both sides by one ratio so that the longer side becomes maxSize, truncating
        /// fractions. For example, 800x600 with maxSize 200 gives ratio 0.25 and 200x150. Smaller
        /// images are enlarged: 100x50 becomes 200x100.
        /// </summary>
        public static Size GetThumbnailSize(Size imageSize, int maxSize)
        {
            var ratio = (double) maxSize/Math.Max(imageSize.Width, imageSize.Height);

            return new Size((int) (imageSize.Width*ratio), (int) (imageSize.Height*ratio));
        }

        public static string GetMimeTypeFromRawFormat(ImageFormat rawFormat)
        {
            // Formats are compared by Guid, so an in-memory bitmap is also reported as BMP.
            if (rawFormat.Guid == ImageFormat.Bmp.Guid || rawFormat.Guid == ImageFormat.MemoryBmp.Guid)
            {
                return "image/bmp";
            }
            if (rawFormat.Guid == ImageFormat.Gif.Guid)
            {
                return "image/gif";
            }
            if (rawFormat.Guid == ImageFormat.Png.Guid)
            {
                return "image/png";
            }
            if (rawFormat.Guid == ImageFormat.Tiff.Guid)
            {
                return "image/tiff";
            }
            if (rawFormat.Guid == ImageFormat.Icon.Guid)
            {
                return "image/x-icon";
            }

            // Every format not listed above, including unrecognised ones, is reported as JPEG.
            return "image/jpeg";
        }

        /// <summary>
        /// The switch is an exact, case-sensitive match on the strings produced by
        /// GetMimeTypeFromRawFormat. Any other value, "image/PNG" for example, maps to JPEG.
        /// </summary>
        public static ImageFormat GetRawFormatFromMimeType(string mimeType)
        {
            switch (mimeType)
            {
                case "image/bmp": return ImageFormat.Bmp;
                case "image/gif": return ImageFormat.Gif;
                case "image/png": return ImageFormat.Png;
                case "image/tiff": return ImageFormat.Tiff;
                case "image/x-icon": return ImageFormat.Icon;

                default: return ImageFormat.Jpeg;
            }
        }
    }
}
