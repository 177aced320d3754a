/*
 * Contract for turning a printer's page size into a render width and an optional height.
 */
namespace Resto.Front.Api.HtmlForge.Services.Abstractions
{
    public interface IPrintableAreaCalculator
    {
        (int Width, int? Height) Calculate(PrinterInfo printer);
    }
}
