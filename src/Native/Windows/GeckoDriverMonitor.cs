/*
 * Starts a watchdog script through a hidden cmd.exe and hands it the ids of the current process
 * and of the gecko driver process, plus a log target. Before launching, it asks FileUtils for the
 * script and log paths and stops with a warning if the script is not found. Launch failures are
 * only logged and never thrown, so the caller keeps going whether or not a watchdog runs.
 */
using System.Diagnostics;
using Resto.Front.Api.HtmlForge.Services;
using Resto.Front.Api.HtmlForge.Utils;

namespace Resto.Front.Api.HtmlForge.Native.Windows
{
    public static class GeckoDriverMonitor
    {
        public static void StartWatchdog(int geckoDriverProcessId, Config config) {
            var currentProcessId = Process.GetCurrentProcess().Id;
            // On failure the out value is still used in the warning, so it shows whichever path
            // was looked up.
            if (!FileUtils.TryGetWatchdogFileName(out var watchdogFileName, out var logFileName)) {
                PluginContext.Log.Warn($"Watchdog script not found: \"{watchdogFileName}\"");
                return;
            }

            // When logging is off, the device name nul is passed in place of a quoted log path.
            var watchdogLog = config.GeckoDriverWatchdogLoggingEnabled
                ? $"\"{logFileName}\""
                : "nul";
            var startInfo = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"\"{watchdogFileName}\" {currentProcessId} {geckoDriverProcessId} {watchdogLog}\"",
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            try {
                PluginContext.Log.Info($"Launching watchdog: cmd.exe \"{startInfo.Arguments}\"");
                var process = Process.Start(startInfo);
                // Process.Start can return null under shell execution, so that case gets its own
                // warning.
                if (process == null)
                    PluginContext.Log.Warn($"Failed to start process: \"{watchdogFileName}\"");
                else
                    PluginContext.Log.Info($"Watchdog script started process (PID={process.Id}).");
            }
            catch (System.Exception exception) {
                PluginContext.Log.Warn($"Failed to start watchdog process: {exception.Message}");
            }
        }
    }
}
