/*
 * Helpers for System.Drawing images. They load an image from raw bytes, compute a proportional
 * thumbnail size, and map between GDI+ image formats and MIME type strings in both directions.
 * Both mapping methods fall back to JPEG for anything outside the five named types.
 */
using System.Drawing.Imaging;

namespace QuaveRen.Server.Validation.Describe
{
    public class ImageUtils
    {
        public static System.Drawing.Image CreateImage(byte[] data)
        {
            // Image.FromStream requires the stream to stay open for the image's lifetime, so the
            // stream is left open here and lives as long as the returned image.
            System.IO.MemoryStream ms = new System.IO.MemoryStream(data);
            return System.Drawing.Image.FromStream(ms);
        }

        public static System.Drawing.Size GetThumbnailSize(System.Drawing.Size imageSize, int maxSize)
        {
            // The longer side sets the scale, so the result's longest side equals maxSize. For
            // example, 800x600 with maxSize 200 gives scale 0.25 and a 200x150 result, and a
            // 100x50 image is enlarged to 200x100. The int casts drop fractions.
            double scale = maxSize / (double)System.Math.Max(imageSize.Width, imageSize.Height);
            return new System.Drawing.Size((int)(imageSize.Width * scale), (int)(imageSize.Height * scale));
        }

        public static string GetMimeTypeFromRawFormat(ImageFormat rawFormat)
        {
            // Formats are compared by Guid. MemoryBmp also reports image/bmp, and every unlisted
            // format, not only JPEG, reaches the final return.
            if (rawFormat.Guid == ImageFormat.Bmp.Guid || rawFormat.Guid == ImageFormat.MemoryBmp.Guid)
                return "image/bmp";
            if (rawFormat.Guid == ImageFormat.Gif.Guid)
                return "image/gif";
            if (rawFormat.Guid == ImageFormat.Png.Guid)
                return "image/png";
            if (rawFormat.Guid == ImageFormat.Tiff.Guid)
                return "image/tiff";
            if (rawFormat.Guid == ImageFormat.Icon.Guid)
                return "image/x-icon";
            return "image/jpeg";
        }

        public static ImageFormat GetRawFormatFromMimeType(string mimeType)
        {
            switch (mimeType)
            {
                case "image/bmp":
                    return ImageFormat.Bmp;
                case "image/gif":
                    return ImageFormat.Gif;
                case "image/png":
                    return ImageFormat.Png;
                case "image/tiff":
                    return ImageFormat.Tiff;
                case "image/x-icon":
                    return ImageFormat.Icon;
            }
            return ImageFormat.Jpeg;
        }
    }
}
