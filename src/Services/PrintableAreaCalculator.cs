/*
 * Turns a printer's page in characters and lines into the size in dots that HTML is rendered at,
 * by the 12x24 font of receipt printers: 48 characters give 576 dots.
 */
namespace Resto.Front.Api.HtmlForge.Services
{
    using Resto.Front.Api.HtmlForge.Services.Abstractions;

    public class PrintableAreaCalculator : IPrintableAreaCalculator
    {
        private const int DotsPerCharacter = 12;
        private const int DotsPerLine = 24;
        private const int DefaultWidth = 576;

        private readonly IPluginLog log;

        public PrintableAreaCalculator(IPluginLog log)
        {
            this.log = log;
        }

        public (int Width, int? Height) Calculate(PrinterInfo printer)
        {
            var width = printer.WidthInChars * DotsPerCharacter;
            if (width <= 0)
            {
                log.Warn($"Printer width of {printer.WidthInChars} characters is not positive; rendering {DefaultWidth} dots wide");
                width = DefaultWidth;
            }
            // Roll paper has no lines, so its height is not limited.
            int? height = printer.HeightInLines > 0 ? printer.HeightInLines * DotsPerLine : null;
            return (width, height);
        }
    }
}
