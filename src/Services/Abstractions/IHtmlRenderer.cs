/*
 * Contract for turning an HTML file into page images at a width, with an optional height and an
 * optional path for the full screenshot.
 */
namespace Resto.Front.Api.HtmlForge.Services.Abstractions
{
    using System.Collections.Generic;
    using SkiaSharp;

    public interface IHtmlRenderer
    {
        IEnumerable<SKImage> RenderHtml(int width, int? height, string fileName, string fullScreenshotFileName = null);
    }
}
