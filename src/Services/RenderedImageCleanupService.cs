/*
 * Deletes the dated output folders older than the configured number of days.
 */
namespace Resto.Front.Api.HtmlForge.Services
{
    using Resto.Front.Api.HtmlForge.Services.Abstractions;
    using Resto.Front.Api.HtmlForge.Utils;

    public class RenderedImageCleanupService : IRenderedImageCleanupService
    {
        private readonly Config config;
        private readonly IPluginLog log;

        public RenderedImageCleanupService(Config config, IPluginLog log)
        {
            this.config = config;
            this.log = log;
        }

        /// <summary>
        /// RenderedImageMaxAgeDays is read on every call, so a changed config value applies to the
        /// next cleanup; FileUtils.DeleteOldImages picks and deletes the folders.
        /// </summary>
        public void DeleteOldImages() => FileUtils.DeleteOldImages(config.RenderedImageMaxAgeDays, log);
    }
}
