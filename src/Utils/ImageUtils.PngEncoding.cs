/*
 * Encodes a SkiaSharp image as PNG, then either writes the bytes to a file or turns them into
 * Base64 text inside an image XML element with a clip resize mode.
 */
using System;
using System.IO;
using System.Xml.Linq;
using SkiaSharp;

namespace Resto.Front.Api.HtmlForge.Utils
{
    public static partial class ImageUtils
    {

        public static string ImageToBase64(SKImage image)
        {
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            // The Base64 text holds a copy of the bytes, so disposing the encoded data on return
            // is harmless.
            return Convert.ToBase64String(data.ToArray());
        }

        public static void SaveImageToFile(SKImage image, string filename)
        {
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            // File.Create replaces any file already at that path.
            using var fileStream = File.Create(filename);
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
    }
}
