// Stand-in for the ToBitmap() extension of the package Magick.NET.SystemDrawing (not served):
// the image goes to System.Drawing through a memory stream, as a BMP.
using System.Drawing;
using System.IO;

namespace ImageMagick
{
    public static class MagickImageExtensions
    {
        public static Bitmap ToBitmap(this MagickImage image)
        {
            using (var stream = new MemoryStream())
            {
                image.Write(stream, MagickFormat.Bmp);
                stream.Position = 0;
                using (var bitmap = new Bitmap(stream))
                {
                    return new Bitmap(bitmap);
                }
            }
        }
    }
}
