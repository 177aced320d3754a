/*
 * Wraps PNG bytes in an image XML element and cuts rectangular slices out of a bitmap, starting at
 * the left edge and a given row.
 */
namespace Resto.Front.Api.HtmlForge.Utils
{
    using System;
    using System.Xml.Linq;
    using SkiaSharp;

    public static partial class ImageUtils
    {
        public static XElement GetXElementFromPng(byte[] png)
        {
            // The PNG goes in as base64 element text, with resizeMode set to clip.
            return new XElement("image",
                Convert.ToBase64String(png),
                new XAttribute("resizeMode", "clip")
            );
        }

        public static SKImage CropImage(SKBitmap bitmap, int width, int height)
        {
            return CropImage(bitmap, 0, width, height);
        }

        public static SKImage CropImage(SKBitmap bitmap, int sourceY, int width, int height)
        {
            // Example: a 576x2000 bitmap with sourceY 1500 and height 800 yields a 576x500 slice
            // covering rows 1500 to 1999.
            var actualWidth = Math.Min(width, bitmap.Width);
            var actualHeight = Math.Min(height, bitmap.Height - sourceY);
            // Crops the bitmap to the width and length, if the bitmap was initially smaller then the bitmap will remain unchanged
            var cropRect = new SKRectI(0, sourceY, actualWidth, sourceY + actualHeight);
            using var croppedBitmap = new SKBitmap(actualWidth, actualHeight);

            bitmap.ExtractSubset(croppedBitmap, cropRect);
            return SKImage.FromBitmap(croppedBitmap);
        }
    }
}
