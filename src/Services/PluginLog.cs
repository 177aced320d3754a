/*
 * Passes the plugin's log lines to the host's log.
 */
namespace Resto.Front.Api.HtmlForge.Services
{
    using Resto.Front.Api.HtmlForge.Services.Abstractions;

    public class PluginLog : IPluginLog
    {
        public void Info(string message) => PluginContext.Log.Info(message);

        public void Warn(string message) => PluginContext.Log.Warn(message);

        public void Error(string message) => PluginContext.Log.Error(message);
    }
}
