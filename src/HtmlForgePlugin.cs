/*
 * Entry point the host instantiates. The constructor loads the config and builds the renderer,
 * orchestrator, transformer, area calculator, processor and cleanup service by hand, in dependency
 * order. It records them in a service registry, hooks assembly resolution and document printing,
 * and optionally starts a daily image cleanup. Everything that must be released later is pushed
 * onto a stack, which Dispose unwinds in reverse order. A failure during startup leaves the plugin
 * loaded but inactive rather than throwing out of the constructor.
 */
namespace Resto.Front.Api.HtmlForge
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Resto.Front.Api;
    using Resto.Front.Api.Attributes;
    using Resto.Front.Api.Exceptions;
    using Resto.Front.Api.HtmlForge.Services;
    using Resto.Front.Api.HtmlForge.Services.Abstractions;
    using Resto.Front.Api.HtmlForge.Utils;

    [PluginLicenseModuleId(21067201)]
    public sealed class HtmlForgePlugin : IFrontPlugin, IDisposable
    {
        /// <summary>
        /// Last in, first out: the cleanup scheduler, pushed after the registry, is stopped before
        /// the registry is disposed.
        /// </summary>
        private readonly Stack<IDisposable> disposables = new Stack<IDisposable>();

        public HtmlForgePlugin()
        {
            var log = new PluginLog();
            log.Info("Plugin is loading...");
            // Declared outside the try so both catch blocks can dispose a registry that was partly
            // filled before the failure.
            IServiceRegistry services = null;
            try
            {
                // With a missing or unreadable config the constructor just returns: nothing is
                // subscribed, so documents print without this plugin.
                if (!Config.TryLoadConfig(log, out var config))
                {
                    log.Warn("Failed to load config file. Plugin will not start");
                    return;
                }
                log.Info("Config loaded");

                var dependencyResolver = new DependencyResolver();
                // One renderer instance is shared by the orchestrator, the transformer and the
                // registry.
                var firefoxHtmlRenderer = new FirefoxHtmlRenderer(config, log);
                var htmlBlockRenderOrchestrator = new HtmlBlockRenderOrchestrator(config, firefoxHtmlRenderer, log);
                var htmlDocumentTransformer = new HtmlDocumentTransformer(
                    htmlBlockRenderOrchestrator, firefoxHtmlRenderer, log);
                var printableAreaCalculator = new PrintableAreaCalculator(log);
                var htmlProcessor = new HtmlProcessor(
                    config, htmlBlockRenderOrchestrator, htmlDocumentTransformer, printableAreaCalculator, log);
                var renderedImageCleanupService = new RenderedImageCleanupService(config, log);

                services = new ServiceRegistry();
                services.AddSingleton<Config>(config);
                services.AddSingleton<IPluginLog>(log);
                services.AddSingleton<DependencyResolver>(dependencyResolver);
                services.AddSingleton<IHtmlRenderer>(firefoxHtmlRenderer);
                services.AddSingleton<IHtmlBlockRenderOrchestrator>(htmlBlockRenderOrchestrator);
                services.AddSingleton<IHtmlDocumentTransformer>(htmlDocumentTransformer);
                services.AddSingleton<IPrintableAreaCalculator>(printableAreaCalculator);
                services.AddSingleton<HtmlProcessor>(htmlProcessor);
                services.AddSingleton<IRenderedImageCleanupService>(renderedImageCleanupService);

                // Registered before the printing subscription, so System assemblies beside the
                // plugin can already be resolved when the first printing callback runs.
                dependencyResolver.Register();
                log.Info("Assembly dependency resolver registered");
                htmlProcessor.SubscribeToDocumentPrinting();
                log.Info("Document printing subscription registered");

                disposables.Push(services);
                log.Info("Plugin services registered for disposal");

                // A zero or negative age means the cleanup scheduler is never started.
                if (config.RenderedImageMaxAgeDays > 0)
                {
                    // Runs the cleanup once right away on a background task and then at each local
                    // midnight. Errors are logged and do not stop the schedule.
                    disposables.Push(DateUtils.StartDailyRecurringAction(
                        renderedImageCleanupService.DeleteOldImages,
                        e => log.Error($"Failed to run rendered image cleanup: {e}")));
                    log.Info("Rendered image cleanup scheduler started");
                }
            }
            catch (LicenseRestrictionException)
            {
                services?.Dispose();
                // Asks the host to shut the plugin down with this message instead of staying
                // loaded.
                PluginContext.Shutdown("The plugin will not start due to license restrictions.");
                return; //не пройдена регистрация лицензии.
            }
            catch (Exception e)
            {
                log.Error($"Failed to load plugin. Plugin will not start: {e}");
                services?.Dispose();
                // Releases whatever had already been pushed onto the stack.
                Dispose();
                return;
            }

            log.Info("Completed loading plugin");
        }

        public void Dispose()
        {
            // Empties the stack, so a second call does nothing.
            while (disposables.Any())
            {
                disposables.Pop().Dispose();
            }
        }
    }
}
