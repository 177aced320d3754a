/*
 * Replaces each html element of a printed document's markup with the image elements that its
 * rendering gives. The document passed in is left as it is; a copy is changed and returned.
 */
namespace Resto.Front.Api.HtmlForge.Services
{
    using System.Linq;
    using System.Xml.Linq;
    using Resto.Front.Api.HtmlForge.Services.Abstractions;

    public class HtmlDocumentTransformer : IHtmlDocumentTransformer
    {
        private readonly IHtmlBlockRenderOrchestrator orchestrator;

        public HtmlDocumentTransformer(IHtmlBlockRenderOrchestrator orchestrator, IHtmlRenderer renderer, IPluginLog log)
        {
            this.orchestrator = orchestrator;
        }

        public XElement Transform(XElement document, int width, int? height)
        {
            var result = new XElement(document);
            // The first html element left, in document order, until none is; an html element
            // inside another goes with the outer one.
            XElement html;
            while ((html = result.Descendants().FirstOrDefault(element => element.Name.LocalName == "html")) != null)
            {
                html.ReplaceWith(orchestrator.RenderBlock(html.ToString(), width, height));
            }
            return result;
        }
    }
}
