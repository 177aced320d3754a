/*
 * Stand-in for headless Firefox, which runs only on Windows; compiled into the tests. It renders
 * an HTML file plainly: each text of the file on a line of its own, tags stripped, black on white.
 * One image per top-level element of class "page", or one for the whole file, at the width asked;
 * the target height when one is given, else the height of the text's lines.
 */
namespace Resto.Front.Api.HtmlForge.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using Resto.Front.Api.HtmlForge.Services.Abstractions;
    using Resto.Front.Api.HtmlForge.Utils;
    using SkiaSharp;

    public sealed class StandInHtmlRenderer : IHtmlRenderer
    {
        private const int LineHeight = 24;

        public IEnumerable<SKImage> RenderHtml(int width, int? height, string fileName, string fullScreenshotFileName = null)
        {
            var html = XElement.Load(fileName);
            if (!string.IsNullOrWhiteSpace(fullScreenshotFileName))
            {
                using (var full = Draw(html, width, null))
                {
                    ImageUtils.SaveImageToFile(full, fullScreenshotFileName);
                }
            }

            var pages = html.Descendants().Where(element => IsPage(element) && !element.Ancestors().Any(IsPage)).ToList();
            if (pages.Count == 0)
            {
                return new[] { Draw(html, width, height) };
            }
            return pages.Select(page => Draw(page, width, height)).ToList();
        }

        private static bool IsPage(XElement element) =>
            ((string)element.Attribute("class") ?? string.Empty).Split(' ').Contains("page");

        private static SKImage Draw(XElement element, int width, int? height)
        {
            var lines = element.DescendantNodes().OfType<XText>()
                .Select(text => text.Value.Trim())
                .Where(text => text.Length > 0)
                .ToList();
            var info = new SKImageInfo(width, height ?? Math.Max(1, lines.Count) * LineHeight);
            using (var surface = SKSurface.Create(info))
            using (var paint = new SKPaint { Color = SKColors.Black, TextSize = 20, IsAntialias = false })
            {
                surface.Canvas.Clear(SKColors.White);
                for (var i = 0; i < lines.Count; i++)
                {
                    surface.Canvas.DrawText(lines[i], 0, (i + 1) * LineHeight - 6, paint);
                }
                return surface.Snapshot();
            }
        }
    }
}
