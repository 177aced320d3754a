using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.HtmlForge.Services;
using Resto.Front.Api.HtmlForge.Services.Abstractions;
using Resto.Front.Api.HtmlForge.Utils;

namespace Resto.Front.Api.HtmlForge
{
    [PluginLicenseModuleId(21067201)]
    public sealed class HtmlForgePlugin : IFrontPlugin
    {
        private readonly Stack<IDisposable> disposables = new Stack<IDisposable>();

        public HtmlForgePlugin()
        {
            var log = new PluginLog();
            log.Info("Plugin is loading...");
            IServiceRegistry serviceRegistry = null;
            try
            {
                if (!Config.TryLoadConfig(log, out var config))
                {
                    log.Warn("Failed to load config file. Plugin will not start");
                    return;
                }

                log.Info("Config loaded");
                var dependencyResolver = new DependencyResolver();
                var htmlRenderer = new FirefoxHtmlRenderer(config, log);
                var htmlBlockRenderOrchestrator = new HtmlBlockRenderOrchestrator(config, htmlRenderer, log);
                var htmlDocumentTransformer = new HtmlDocumentTransformer(htmlBlockRenderOrchestrator, htmlRenderer, log);
                var printableAreaCalculator = new PrintableAreaCalculator(log);
                var htmlProcessor = new HtmlProcessor(config, htmlBlockRenderOrchestrator, htmlDocumentTransformer, printableAreaCalculator, log);
                var renderedImageCleanupService = new RenderedImageCleanupService(config, log);

                // Service registry will be disposed when plugin is unloaded
                serviceRegistry = new ServiceRegistry();
                serviceRegistry.AddSingleton<Config>(config);
                serviceRegistry.AddSingleton<IPluginLog>(log);
                serviceRegistry.AddSingleton<DependencyResolver>(dependencyResolver);
                serviceRegistry.AddSingleton<IHtmlRenderer>(htmlRenderer);
                serviceRegistry.AddSingleton<IHtmlBlockRenderOrchestrator>(htmlBlockRenderOrchestrator);
                serviceRegistry.AddSingleton<IHtmlDocumentTransformer>(htmlDocumentTransformer);
                serviceRegistry.AddSingleton<IPrintableAreaCalculator>(printableAreaCalculator);
                serviceRegistry.AddSingleton<HtmlProcessor>(htmlProcessor);
                serviceRegistry.AddSingleton<IRenderedImageCleanupService>(renderedImageCleanupService);

                dependencyResolver.Register();
                log.Info("Assembly dependency resolver registered");
                htmlRenderer.EnsureReady();
                log.Info("HTML renderer started");
                htmlProcessor.SubscribeToDocumentPrinting();
                log.Info("Document printing subscription registered");
                disposables.Push(serviceRegistry);
                log.Info("Plugin services registered for disposal");
                if (config.RenderedImageMaxAgeDays > 0)
                {
                    disposables.Push(DateUtils.StartDailyRecurringAction(renderedImageCleanupService.DeleteOldImages, e => log.Error($"Failed to run rendered image cleanup: {e}")));
                    log.Info("Rendered image cleanup scheduler started");
                }
            }
            catch (LicenseRestrictionException)
            {
                serviceRegistry?.Dispose();
                PluginContext.Shutdown("The plugin will not start due to license restrictions.");
                return;
            }
            catch (Exception e)
            {
                log.Error($"Failed to load plugin. Plugin will not start: {e}");
                serviceRegistry?.Dispose();
                Dispose();
                return;
            }

            log.Info("Completed loading plugin");
        }

        public void Dispose()
        {
            while (disposables.Any())
            {
                disposables.Pop().Dispose();
            }
        }
        
    }
}
