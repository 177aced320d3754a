/*
 * Contract for deleting rendered output that has grown too old.
 */
namespace Resto.Front.Api.HtmlForge.Services.Abstractions
{
    public interface IRenderedImageCleanupService
    {
        void DeleteOldImages();
    }
}
