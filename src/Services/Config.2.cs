using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Resto.Front.Api.HtmlForge.Services.Abstractions;

namespace Resto.Front.Api.HtmlForge.Services
{
    /// <summary>
    /// Stores configuration settings for rendering html to an image.
    /// Loaded from config file "HtmlForge.config" in the plugin's configs directory;
    /// a default file is created there from the embedded resource Resources/Config/HtmlForge.config.
    /// </summary>
    [XmlRoot("Config")]
    public class Config
    {
        private Config()
        {
        }

        [XmlElement("RenderedImageSaveToFile")] public bool RenderedImageSaveToFile { get; set; } = true;

        [XmlElement("RenderedImageMaxAgeDays")]
        public int RenderedImageMaxAgeDays { get; set; } = 10;


        public static bool TryLoadConfig(IPluginLog log, out Config config)
        {
            config = null;
            if (!TryCopyEmbeddedResourcesIfNotExist(log))
            {
                return false;
            }

            try
            {
                var configPath = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), "HtmlForge.config");
                using (var fileStream = new FileStream(configPath, FileMode.Open))
                {
                    var xmlSerializer = new XmlSerializer(typeof(Config));
                    config = (Config)xmlSerializer.Deserialize(fileStream);
                    log.Info($"Loaded from config file: {configPath}");
                    log.Info($"RenderedImageSaveToFile={config.RenderedImageSaveToFile}, " +
                             $"RenderedImageMaxAgeDays={config.RenderedImageMaxAgeDays}");
                }

                return true;
            }
            catch (Exception e)
            {
                log.Warn($"Failed to load config: {e.Message}");
                return false;
            }
        }

        public string ReadCss()
        {
            var cssPath = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), "default.css");
            if (!File.Exists(cssPath))
            {
                throw new FileNotFoundException($"The file 'default.css' was not found in the directory '{PluginContext.Integration.GetConfigsDirectoryPath()}'.");
            }
            var css = File.ReadAllText(cssPath);
            return css;
        }
        
        private static readonly List<(string resource, string target)> resourcesToCopy = new List<(string resource, string target)>
        {
            ("Resources.Config.HtmlForge.config", Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), "HtmlForge.config")),
            ("Resources.Styles.Default.css", Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), "default.css")),
        };

        private static bool TryCopyEmbeddedResourcesIfNotExist(IPluginLog log)
        {
            try
            {
                foreach (var pair in resourcesToCopy)
                {
                    var (resource, targetPath) = pair;

                    var targetDir = Path.GetDirectoryName(targetPath);
                    if (targetDir == null) continue;
                    if (!Directory.Exists(targetDir))
                        Directory.CreateDirectory(targetDir);

                    if (!File.Exists(targetPath))
                    {
                        var assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                        SaveEmbeddedResourceToFile($"{assemblyName}.{resource}", targetPath);
                        log.Info($"Created default file: {targetPath}");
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
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (stream == null)
                throw new InvalidOperationException($"Resource {resourceName} not found in assembly.");

            using var file = new FileStream(outputFileName, FileMode.Create, FileAccess.Write);
            stream.CopyTo(file);
        }
    }
}
