/*
 * Contract for turning one HTML block into the image elements that replace it.
 */
namespace Resto.Front.Api.HtmlForge.Services.Abstractions
{
    using System.Collections.Generic;
    using System.Xml.Linq;

    public interface IHtmlBlockRenderOrchestrator
    {
        IReadOnlyList<XElement> RenderBlock(string html, int width, int? height);
    }
}
