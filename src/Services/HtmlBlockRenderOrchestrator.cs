/*
 * Renders one HTML block: saves it under a new name in today's output folder, has the renderer
 * turn it into page images and wraps each page, as a 1-bit PNG, in an image element. With
 * RenderedImageSaveToFile the full image and each page image are kept beside the HTML.
 */
namespace Resto.Front.Api.HtmlForge.Services
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml.Linq;
    using Resto.Front.Api.HtmlForge.Services.Abstractions;
    using Resto.Front.Api.HtmlForge.Utils;

    public class HtmlBlockRenderOrchestrator : IHtmlBlockRenderOrchestrator
    {
        private readonly Config config;
        private readonly IHtmlRenderer renderer;
        private readonly IPluginLog log;

        public HtmlBlockRenderOrchestrator(Config config, IHtmlRenderer renderer, IPluginLog log)
        {
            this.config = config;
            this.renderer = renderer;
            this.log = log;
        }

        public IReadOnlyList<XElement> RenderBlock(string html, int width, int? height)
        {
            if (!FileUtils.GetOutputDir(out var outputDir, log))
            {
                throw new InvalidOperationException("The HTML block can't be rendered: there is no output folder.");
            }

            var (htmlFileName, _) = FileUtils.GenerateUniqueFileNames(outputDir);
            FileUtils.SaveToFile(htmlFileName, html);
            // Example: 000042.html gives 000042-full.png and the pages 000042-page0.png, ...
            var baseFileName = Path.ChangeExtension(htmlFileName, null);
            var fullScreenshotFileName = config.RenderedImageSaveToFile ? baseFileName + "-full.png" : null;

            var elements = new List<XElement>();
            foreach (var image in renderer.RenderHtml(width, height, htmlFileName, fullScreenshotFileName))
            {
                using (image)
                {
                    if (config.RenderedImageSaveToFile)
                    {
                        ImageUtils.SaveImageToFile(image, $"{baseFileName}-page{elements.Count}.png");
                    }
                    elements.Add(ImageUtils.GetXElementFromPng(MonochromePngEncoder.Encode(image)));
                }
            }
            log.Info($"Rendered {elements.Count} image(s) from {htmlFileName}");
            return elements;
        }
    }
}
