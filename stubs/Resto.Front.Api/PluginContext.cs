/*
 * Stand-in for the host POS program's plug-in context: its log, its folders, its printing
 * notifications and its shutdown request. The host's part sets Log and Integration. The
 * licence check at the printing subscription always refuses: no licence can be had here.
 */
namespace Resto.Front.Api
{
    using System;
    using System.Xml.Linq;
    using Resto.Front.Api.Exceptions;

    public static class PluginContext
    {
        public static ILog Log { get; set; }

        public static IntegrationService Integration { get; set; }

        public static NotificationService Notifications { get; } = new NotificationService();

        /// <summary>
        /// The message of the last shutdown request, for the host's part to read; null while none came.
        /// </summary>
        public static string ShutdownMessage { get; private set; }

        public static void Shutdown(string message)
        {
            Log.Info("Shutdown requested: " + message);
            ShutdownMessage = message;
        }
    }

    public interface ILog
    {
        void Info(string message);

        void Warn(string message);

        void Error(string message);
    }

    public sealed class IntegrationService
    {
        private readonly string configsDirectoryPath;
        private readonly string dataStorageDirectoryPath;

        public IntegrationService(string configsDirectoryPath, string dataStorageDirectoryPath)
        {
            this.configsDirectoryPath = configsDirectoryPath;
            this.dataStorageDirectoryPath = dataStorageDirectoryPath;
        }

        public string GetConfigsDirectoryPath() => configsDirectoryPath;

        public string GetDataStorageDirectoryPath() => dataStorageDirectoryPath;
    }

    public sealed class NotificationService
    {
        internal NotificationService()
        {
        }

        /// <summary>
        /// The host checks the plug-in's licence module here; this stand-in has no licence to grant.
        /// </summary>
        public IDisposable SubscribeOnDocumentPrinting(Func<XElement, PrinterInfo, XElement> handler)
        {
            throw new LicenseRestrictionException("No licence for the plug-in's module.");
        }
    }

    /// <summary>
    /// A printer's page in characters and lines; 0 lines for roll paper.
    /// </summary>
    public sealed class PrinterInfo
    {
        public PrinterInfo(int widthInChars, int heightInLines)
        {
            WidthInChars = widthInChars;
            HeightInLines = heightInLines;
        }

        public int WidthInChars { get; }

        public int HeightInLines { get; }
    }
}
