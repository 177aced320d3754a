/*
 * Contract for replacing the HTML in a printed document for a given width and height.
 */
namespace Resto.Front.Api.HtmlForge.Services.Abstractions
{
    using System.Xml.Linq;

    public interface IHtmlDocumentTransformer
    {
        XElement Transform(XElement document, int width, int? height);
    }
}
