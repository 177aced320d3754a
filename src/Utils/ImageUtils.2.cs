using System;
using System.IO;
using System.Xml.Linq;
using SkiaSharp;

namespace Resto.Front.Api.HtmlForge.Utils
{
    public static class ImageUtils
    {

        public static string ImageToBase64(SKImage image)
        {
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            byte[] bytes = data.ToArray();
            return Convert.ToBase64String(bytes);
        }

        public static void SaveImageToFile(SKImage image, string filename)
        {
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            using var fileStream = File.OpenWrite(filename);
            data.SaveTo(fileStream);
        }

        public static XElement GetXElementFromImage(SKImage image)
        {
            return new XElement(
                    "image",
                    ImageToBase64(image),
                    new XAttribute("resizeMode", "clip")
                    );
        }

        public static SKImage CropImage(SKBitmap bitmap, int width, int height)
        {
            return CropImage(bitmap, 0, width, height);
        }

        public static SKImage CropImage(SKBitmap bitmap, int sourceY, int width, int height)
        {
            var clampedWidth = Math.Min(width, bitmap.Width);
            var clampedHeight = Math.Min(height, bitmap.Height - sourceY);
            var subset = new SKRectI(0, sourceY, clampedWidth, sourceY + clampedHeight);
            var bitmap2 = new SKBitmap(clampedWidth, clampedHeight, false);
            bitmap.ExtractSubset(bitmap2, subset);
            return SKImage.FromBitmap(bitmap2);
        }
    }
}
