using Resto.Front.Api.HtmlForge.Services.Abstractions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Globalization;

namespace Resto.Front.Api.HtmlForge.Utils
{
    public static class FileUtils
    {
        public static bool TryGetFirefoxFileNames(out string firefoxFileName, out string geckoFileName)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new NotSupportedException($"Platform '{RuntimeInformation.OSDescription}' is not supported. Only Windows is currently supported.");
            }

            var assemblyDir = GetPluginAssemblyDir();
            firefoxFileName = Path.Combine(assemblyDir, "runtimes", "win-x86", "FireFox", "firefox.exe");
            geckoFileName = Path.Combine(assemblyDir, "runtimes", "win-x86", "GeckoDriver", "geckodriver.exe");

            return File.Exists(firefoxFileName) && File.Exists(geckoFileName);
        }

        public static void SaveToFile(string fileName, string text)
        {
            File.WriteAllText(fileName, text);
        }

        public static bool GetOutputDir(out string outputDir, IPluginLog log)
        {
            outputDir = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "Outputs", $"{DateTime.Now:yyyy-MM-dd}");
            try
            {
                Directory.CreateDirectory(outputDir);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is SecurityException)
            {
                var failedDir = outputDir;
                outputDir = null;
                log.Warn($"Failed to create '{failedDir}' folder with error: {e.Message}. Please check permissions and disk space.");
                return false;
            }

            return true;
        }

        public static string GetPluginAssemblyDir()
        {
            var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrEmpty(assemblyDir))
            {
                throw new InvalidOperationException("Unexpected value: The plugin assembly directory is null or empty.");
            }

            return assemblyDir;
        }

        public static void DeleteOldImages(int maxAgeDays, IPluginLog log)
        {
            var renderedDir = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "Rendered");
            if (maxAgeDays <= 0)
            {
                return;
            }

            if (!Directory.Exists(renderedDir))
            {
                return;
            }

            var cutoffDate = DateTime.Today.AddDays(-maxAgeDays);
            foreach (var dir in Directory.GetDirectories(renderedDir))
            {
                if (DateTime.TryParseExact(new DirectoryInfo(dir).Name, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var folderDate)
                    && folderDate < cutoffDate)
                {
                    try
                    {
                        Directory.Delete(dir, true);
                        log.Info($"Deleted folder: {dir}");
                    }
                    catch (Exception e)
                    {
                        log.Warn($"Failed to delete {dir}: {e.Message}");
                    }
                }
            }
        }

        public static string LoadResource(string name)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(item => item.EndsWith(name));
            if (resourceName == null)
            {
                throw new FileNotFoundException($"Script '{name}' not found in embedded resources.");
            }

            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException();
                }

                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
        
        
        private static readonly object gate = new object();
        private static readonly Dictionary<string, int> folderToLastFileNumber = new Dictionary<string, int>();

        /// <summary>
        /// Generates unique file names in 'folderPath' based on a per-folder counter.
        /// The base file name is a six-digit number, e.g. "000042"; the returned file paths have the ".html" and ".png" extensions.
        /// </summary>
        public static (string htmlFile, string imageFile) GenerateUniqueFileNames(string folderPath)
        {
            lock (gate)
            {
                Directory.CreateDirectory(folderPath);

                if (!folderToLastFileNumber.ContainsKey(folderPath))
                {
                    folderToLastFileNumber[folderPath] = 0;
                }

                var singleFileTemplates = new List<string>
                {
                    "{baseFileName}",
                    "{baseFileName}.html",
                    "{baseFileName}.pdf",
                    "{baseFileName}.png",
                };

                var multiplePagesTemplates = new List<string>
                {
                    "{baseFileName}-{page}",
                    "{baseFileName}-{page}.html",
                    "{baseFileName}-{page}.pdf",
                    "{baseFileName}-{page}.png",
                    "{baseFileName}.png-{page}.png",
                    "{baseFileName}-page{page}.png",
                    "{baseFileName}-full.png",
                };
                
                while (true)
                {
                    var lastFileNumber = folderToLastFileNumber[folderPath];
                    folderToLastFileNumber[folderPath]++;

                    var baseFileName = string.Format("{0:D6}", lastFileNumber);

                    var exists1 = singleFileTemplates.Any(template =>
                    {
                        var values = new Dictionary<string, object> { { "baseFileName", baseFileName } };
                        return File.Exists(Path.Combine(folderPath, FormatNamedArguments(template, values)));
                    });

                    var exists2 = multiplePagesTemplates.Any(template => Enumerable.Range(0, 10).Any(page =>
                    {
                        var values = new Dictionary<string, object>
                        {
                            { "baseFileName", baseFileName },
                            { "page", string.Format("{0}", page) },
                        };

                        return File.Exists(Path.Combine(folderPath, FormatNamedArguments(template, values)));
                    }));

                    if (exists1 || exists2)
                    {
                        continue;
                    }

                    return (
                        Path.Combine(folderPath, baseFileName + ".html"),
                        Path.Combine(folderPath, baseFileName + ".png")
                    );
                }
            }
        }

        public static string FormatNamedArguments(string argumentsTemplate, IReadOnlyDictionary<string, object> values)
        {
            return Regex.Replace(
                argumentsTemplate,
                @"\{(\w+)(?::([^}]+))?\}",
                match =>
                {
                    var key = match.Groups[1].Value;

                    if (!values.TryGetValue(key, out var value))
                    {
                        return match.Value;
                    }

                    var format = match.Groups[2].Success ? match.Groups[2].Value : null;

                    return value is IFormattable formattable && format != null
                        ? formattable.ToString(format, CultureInfo.InvariantCulture)
                        : value.ToString();
                });
        }
    }
}
