/*
 * File-system helpers: locating the bundled browser and driver, building and pruning per-day
 * output folders, reading embedded resources, and choosing collision-free output file names.
 * Output folders sit under the host's data storage directory in an Outputs folder, each named by
 * the local date. DeleteOldImages parses those same yyyy-MM-dd names to decide what to remove.
 * File-name allocation keeps a per-folder counter in static memory, guarded by a single lock.
 */
namespace Resto.Front.Api.HtmlForge.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Text.RegularExpressions;
    using Resto.Front.Api.HtmlForge.Services.Abstractions;

    public static class FileUtils
    {
        private const string OutputFolderName = "Outputs";
        /// <summary>
        /// Serializes GenerateUniqueFileNames within the process, so two callers never take the
        /// same number.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>
        /// Next number to try for each folder, keyed by the exact path string. It starts at 0 on
        /// first use in each process and only grows.
        /// </summary>
        private static readonly Dictionary<string, int> folderToLastFileNumber = new Dictionary<string, int>();

        public static bool TryGetFirefoxFileNames(out string firefoxFileName, out string geckoFileName)
        {
            // Non-Windows platforms throw instead of returning false.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new NotSupportedException($"Platform '{RuntimeInformation.OSDescription}' is not supported. Only Windows is currently supported.");
            }
            var pluginAssemblyDir = GetPluginAssemblyDir();
            firefoxFileName = Path.Combine(pluginAssemblyDir, @"runtimes\win-x86\FireFox\firefox.exe");
            geckoFileName = Path.Combine(pluginAssemblyDir, @"runtimes\win-x86\GeckoDriver\geckodriver.exe");
            // False when either executable is missing; both out paths are set either way.
            return File.Exists(firefoxFileName) && File.Exists(geckoFileName);
        }

        public static bool TryGetWatchdogFileName(out string watchdogFileName, out string logFileName)
        {
            // The script ships beside the plugin; its log goes to the host's data folder. Both out
            // paths are set; false when the script is missing.
            watchdogFileName = Path.Combine(GetPluginAssemblyDir(), "GeckoDriverWatchdog.cmd");
            logFileName = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "GeckoDriverWatchdog.log");
            return File.Exists(watchdogFileName);
        }

        public static void SaveToFile(string fileName, string text)
        {
            // Overwrites an existing file.
            File.WriteAllText(fileName, text);
        }

        public static bool GetOutputDir(out string outputDir, IPluginLog log)
        {
            // Uses the local date so the folder name matches the yyyy-MM-dd pattern that
            // DeleteOldImages parses.
            outputDir = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), OutputFolderName, $"{DateTime.Now:yyyy-MM-dd}");
            try
            {
                Directory.CreateDirectory(outputDir);
                return true;
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is SecurityException)
            {
                log.Warn($"Failed to create '{outputDir}' folder with error: {error.Message}. Please check permissions and disk space.");
                outputDir = null;
            }
            return false;
        }

        public static string GetPluginAssemblyDir()
        {
            var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Assembly.Location is empty when the assembly was not loaded from a file.
            if (string.IsNullOrEmpty(path))
            {
                throw new InvalidOperationException("Unexpected value: The plugin assembly directory is null or empty.");
            }
            return path;
        }

        public static void DeleteOldImages(int maxAgeDays, IPluginLog log)
        {
            var outputsRoot = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), OutputFolderName);
            // Zero or a negative age means nothing is deleted.
            if (maxAgeDays <= 0)
            {
                return;
            }
            if (!Directory.Exists(outputsRoot))
            {
                return;
            }

            // Example: with maxAgeDays 10 the cutoff is ten days before today. A folder dated
            // exactly on the cutoff is kept; one a day older is deleted with all its contents.
            var cutoff = DateTime.Today.AddDays(-maxAgeDays);

            foreach (var dir in Directory.GetDirectories(outputsRoot))
            {
                var name = new DirectoryInfo(dir).Name;
                // Folders whose names do not parse as exactly yyyy-MM-dd are never touched.
                if (DateTime.TryParseExact(name, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var folderDate) &&
                    folderDate < cutoff)
                {
                    try
                    {
                        Directory.Delete(dir, recursive: true);
                        log.Info("Deleted folder: " + dir);
                    }
                    catch (Exception ex)
                    {
                        // A failure on one folder is logged, and the loop moves on to the next.
                        log.Warn("Failed to delete " + dir + ": " + ex.Message);
                    }
                }
            }
        }

        public static string LoadResource(string name)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = assembly
                .GetManifestResourceNames()
                .FirstOrDefault(item => item.EndsWith(name));

            if (resourceName == null)
            {
                throw new FileNotFoundException($"Script '{name}' not found in embedded resources.");
            }

            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream is null)
                {
                    throw new InvalidOperationException();
                }

                using (var streamReader = new StreamReader(stream))
                {
                    return streamReader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Returns matching .html and .png paths under the next free six-digit base name, creating
        /// the folder if needed.
        /// </summary>
        public static (string HtmlFileName, string PngFileName) GenerateUniqueFileNames(string folderPath)
        {
            lock (gate)
            {
                Directory.CreateDirectory(folderPath);
                if (!folderToLastFileNumber.ContainsKey(folderPath))
                {
                    folderToLastFileNumber[folderPath] = 0;
                }

                // A base name is rejected if any of these unnumbered variants already exists.
                var filesWithoutPage = new List<string>
                {
                    "{baseFileName}",
                    "{baseFileName}.html",
                    "{baseFileName}.pdf",
                    "{baseFileName}.png",
                };

                // Page-numbered variants are checked for pages 0 to 9 only.
                var filesWithPage = new List<string>
                {
                    "{baseFileName}-{page}",
                    "{baseFileName}-{page}.html",
                    "{baseFileName}-{page}.pdf",
                    "{baseFileName}-{page}.png",
                    "{baseFileName}.png-{page}.png",
                    "{baseFileName}-page{page}.png",
                    "{baseFileName}-full.png",
                };

                string baseFileName;
                do
                {
                    // Post-increment: the candidate takes the current value and the counter moves
                    // past it, so a rejected number is never retried. Example: counter at 5 with
                    // 000005.png present means 000005 is rejected, 000006 is tried and the counter
                    // ends at 7.
                    var number = folderToLastFileNumber[folderPath]++;
                    // Pads to six digits, so 42 becomes 000042; numbers above 999999 simply get
                    // more digits.
                    baseFileName = string.Format("{0:D6}", number);
                } while (filesWithoutPage.Any(template =>
                {
                    var values = new Dictionary<string, object>
                    {
                        ["baseFileName"] = baseFileName,
                    };
                    return File.Exists(Path.Combine(folderPath, FormatNamedArguments(template, values)));
                }) || filesWithPage.Any(template => Enumerable.Range(0, 10).Any(page =>
                {
                    var values = new Dictionary<string, object>
                    {
                        ["baseFileName"] = baseFileName,
                        ["page"] = $"{page}",
                    };
                    return File.Exists(Path.Combine(folderPath, FormatNamedArguments(template, values)));
                })));

                return (
                    Path.Combine(folderPath, baseFileName + ".html"),
                    Path.Combine(folderPath, baseFileName + ".png"));
            }
        }

        public static string FormatNamedArguments(string argumentsTemplate, IReadOnlyDictionary<string, object> values)
        {
            // Replaces {key} or {key:format} placeholders. A key missing from values leaves its
            // placeholder text unchanged.
            return Regex.Replace(argumentsTemplate, @"\{(\w+)(?::([^}]+))?\}", match =>
            {
                var key = match.Groups[1].Value;
                if (!values.TryGetValue(key, out var value))
                {
                    return match.Value;
                }
                // The format part is applied only to IFormattable values, with invariant culture;
                // otherwise ToString() is used and the format is ignored. Example: {n:D3} with 7
                // gives 007.
                if (value is IFormattable formattable && match.Groups[2].Success)
                {
                    return formattable.ToString(match.Groups[2].Value, CultureInfo.InvariantCulture);
                }
                return value.ToString();
            });
        }
    }
}
