/*
 * Contract for the plugin's log lines at three levels: info, warning, error.
 */
namespace Resto.Front.Api.HtmlForge.Services.Abstractions
{
    public interface IPluginLog
    {
        void Info(string message);

        void Warn(string message);

        void Error(string message);
    }
}
