/*
 * The host's context for the tests, which share it and so run one at a time. Config takes its
 * configs folder once, when the type is first used, so that folder stays for the whole run; each
 * test gets a new log and a new data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Resto.Front.Api.HtmlForge.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Resto.Front.Api.HtmlForge.Tests
{
    internal static class TestHost
    {
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "htmlforge-tests-" + Guid.NewGuid().ToString("N"));

        public static string ConfigsDir { get; } = Path.Combine(Root, "configs");

        public static string ConfigFile { get; } = Path.Combine(ConfigsDir, "HtmlForge.config");

        public static string DataDir { get; private set; }

        public static RecordingLog Reset()
        {
            if (Directory.Exists(ConfigsDir))
            {
                Directory.Delete(ConfigsDir, true);
            }
            DataDir = Path.Combine(Root, "data-" + Guid.NewGuid().ToString("N"));
            var log = new RecordingLog();
            PluginContext.Log = log;
            PluginContext.Integration = new IntegrationService(ConfigsDir, DataDir);
            return log;
        }

        public static Config LoadConfig(bool renderedImageSaveToFile)
        {
            Directory.CreateDirectory(ConfigsDir);
            File.WriteAllText(ConfigFile,
                $"<Config><RenderedImageSaveToFile>{renderedImageSaveToFile.ToString().ToLowerInvariant()}</RenderedImageSaveToFile></Config>");
            Assert.True(Config.TryLoadConfig(new PluginLog(), out var config));
            return config;
        }
    }

    internal sealed class RecordingLog : ILog
    {
        private readonly List<string> lines = new List<string>();

        public IReadOnlyList<string> Lines
        {
            get
            {
                lock (lines)
                {
                    return lines.ToArray();
                }
            }
        }

        public void Info(string message) => Add("INFO " + message);

        public void Warn(string message) => Add("WARN " + message);

        public void Error(string message) => Add("ERROR " + message);

        private void Add(string line)
        {
            lock (lines)
            {
                lines.Add(line);
            }
        }
    }
}
