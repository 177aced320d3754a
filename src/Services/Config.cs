/*
 * Plugin settings read from HtmlForge.config in the host's configs directory, plus access to
 * default.css in the same place. On load, default copies of both files are written from embedded
 * resources if missing, then the XML is deserialized. Any failure is logged and reported as false
 * rather than thrown. The resource list is built in a static initializer that calls
 * PluginContext.Integration, so the type cannot be touched before the host context exists.
 */
namespace Resto.Front.Api.HtmlForge.Services
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Xml.Serialization;
    using Resto.Front.Api.HtmlForge.Services.Abstractions;

    [XmlRoot("Config")]
    public class Config
    {
        /// <summary>
        /// Pairs of embedded resource suffix and target path; the suffix is prefixed with the
        /// assembly name when the resource is looked up.
        /// </summary>
        private static readonly List<(string Resource, string Output)> resourcesToCopy =
            new List<(string Resource, string Output)>
            {
                ("Resources.Config.HtmlForge.config",            Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), "HtmlForge.config")),
                ("Resources.Styles.Default.css",                 Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), "default.css")),
            };

        public static bool TryLoadConfig(IPluginLog log, out Config config)
        {
            config = null;
            // A failed copy stops the load before deserialization is attempted.
            if (!TryCopyEmbeddedResourcesIfNotExist(log))
            {
                return false;
            }
            try
            {
                // Пытаемся загрузить конфигурацию из файла HtmlForge.config
                var configPath = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), "HtmlForge.config");
                // FileMode.Open throws if the file is missing; the catch turns that into false
                // with config left null.
                using (var fileStream = new FileStream(configPath, FileMode.Open))
                {
                    var serializer = new XmlSerializer(typeof(Config));
                    // Elements absent from the XML keep the property defaults below.
                    config = (Config)serializer.Deserialize(fileStream);
                    log.Info("Loaded from config file: " + configPath);
                    log.Info($"RenderedImageSaveToFile={config.RenderedImageSaveToFile}, " +
                            $"RenderedImageMaxAgeDays={config.RenderedImageMaxAgeDays}");
                    return true;
                }
            }
            catch (Exception e)
            {
                log.Warn("Failed to load config: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Defaults to true when the XML omits the element.
        /// </summary>
        [XmlElement("RenderedImageSaveToFile")]
        public bool RenderedImageSaveToFile { get; set; } = true;

        /// <summary>
        /// Defaults to 10; zero or negative means the plugin never starts the daily cleanup.
        /// </summary>
        [XmlElement("RenderedImageMaxAgeDays")]
        public int RenderedImageMaxAgeDays { get; set; } = 10;

        /// <summary>
        /// Defaults to true; on Windows a watchdog script then ends geckodriver once the host is gone.
        /// </summary>
        [XmlElement("GeckoDriverWatchdogEnabled")]
        public bool GeckoDriverWatchdogEnabled { get; set; } = true;

        /// <summary>
        /// Defaults to false; true makes the watchdog script log to GeckoDriverWatchdog.log.
        /// </summary>
        [XmlElement("GeckoDriverWatchdogLoggingEnabled")]
        public bool GeckoDriverWatchdogLoggingEnabled { get; set; } = false;

        /// <summary>
        /// Private, so within this code instances come only from the deserializer in TryLoadConfig.
        /// </summary>
        private Config()
        {
        }

        /// <summary>
        /// Reads the file on every call, so edits to default.css take effect without reloading the
        /// config. A missing file throws rather than returning empty text.
        /// </summary>
        public string ReadCss()
        {
            var filePath = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), "default.css");
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException($"The file 'default.css' was not found in the directory '{PluginContext.Integration.GetConfigsDirectoryPath()}'.");
            }
            return File.ReadAllText(filePath);
        }

        private static bool TryCopyEmbeddedResourcesIfNotExist(IPluginLog log)
        {
            try
            {
                // Existing files are never overwritten, so local edits survive restarts. The first
                // exception aborts the rest of the list and returns false.
                foreach (var (resourceRelativePath, outputFileName) in resourcesToCopy)
                {
                    var outputDir = Path.GetDirectoryName(outputFileName);

                    if (outputDir != null)
                    {
                        // Создаем директорию, если её нет
                        if (!Directory.Exists(outputDir))
                        {
                            Directory.CreateDirectory(outputDir);
                        }

                        // Если файл уже есть — пропускаем
                        if (!File.Exists(outputFileName))
                        {
                            // Example: Resources.Styles.Default.css in an assembly named
                            // Resto.Front.Api.HtmlForge is looked up as
                            // Resto.Front.Api.HtmlForge.Resources.Styles.Default.css.
                            var resourceName = $"{Assembly.GetExecutingAssembly().GetName().Name}.{resourceRelativePath}";
                            SaveEmbeddedResourceToFile(resourceName, outputFileName);
                            log.Info("Created default file: " + outputFileName);
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                log.Warn("File operation error: " + e.Message);
                return false;
            }
        }

        private static void SaveEmbeddedResourceToFile(string resourceName, string outputFileName)
        {
            using (var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (resourceStream == null)
                {
                    throw new InvalidOperationException($"Resource {resourceName} not found in assembly.");
                }

                // FileMode.Create truncates any file that appeared after the existence check.
                using (var fileStream = new FileStream(outputFileName, FileMode.Create, FileAccess.Write))
                {
                    resourceStream.CopyTo(fileStream);
                }
            }
        }
    }
}
