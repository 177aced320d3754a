/*
 * Hooks document printing: each printed document has its HTML rendered into images for the
 * printer's area. Any failure is logged and the document prints as it came, without images.
 */
namespace Resto.Front.Api.HtmlForge.Services
{
    using System;
    using System.Xml.Linq;
    using Resto.Front.Api.HtmlForge.Services.Abstractions;

    public class HtmlProcessor : IDisposable
    {
        private readonly IHtmlDocumentTransformer transformer;
        private readonly IPrintableAreaCalculator calculator;
        private readonly IPluginLog log;
        private IDisposable subscription;

        public HtmlProcessor(Config config, IHtmlBlockRenderOrchestrator orchestrator, IHtmlDocumentTransformer transformer,
            IPrintableAreaCalculator calculator, IPluginLog log)
        {
            this.transformer = transformer;
            this.calculator = calculator;
            this.log = log;
        }

        /// <summary>
        /// The subscription is kept for Dispose; an exception from the host's subscribe call, such
        /// as a licence refusal, reaches the caller and leaves subscription unset.
        /// </summary>
        public void SubscribeToDocumentPrinting()
        {
            subscription = PluginContext.Notifications.SubscribeOnDocumentPrinting(ProcessDocument);
        }

        /// <summary>
        /// Transform works on a copy, so on any failure, in the calculator or in any block's
        /// render, the untouched document is returned and images already made for earlier blocks
        /// are dropped.
        /// </summary>
        public XElement ProcessDocument(XElement document, PrinterInfo printer)
        {
            try
            {
                var (width, height) = calculator.Calculate(printer);
                return transformer.Transform(document, width, height);
            }
            catch (Exception e)
            {
                log.Error($"Failed to render HTML of the printed document; it prints without images: {e}");
                return document;
            }
        }

        public void Dispose()
        {
            // Clearing the field makes a second Dispose do nothing.
            subscription?.Dispose();
            subscription = null;
        }
    }
}
