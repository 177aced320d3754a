/*
 * Tests how the plugin starts against the shared test host: a refused licence, a malformed config,
 * the config and CSS files on disk, the disposal order of the service registry and the assembly
 * resolver. Each test that touches the host first calls TestHost.Reset, which clears the configs
 * folder and installs a new recording log, so the lines and files a test checks come only from its
 * own run. The plugin tests construct HtmlForgePlugin, dispose it at once, and then read what its
 * start left in the log, the configs folder and PluginContext.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Resto.Front.Api.HtmlForge.Services;
using Resto.Front.Api.HtmlForge.Utils;
using Xunit;

namespace Resto.Front.Api.HtmlForge.Tests
{
    public class PluginStartTests
    {
        /// <summary>
        /// The assertions expect this exact text twice: in the logged shutdown request and in
        /// PluginContext.ShutdownMessage.
        /// </summary>
        private const string LicenceShutdown = "The plugin will not start due to license restrictions.";

        [Fact]
        public void StartWritesDefaultsAndAsksForShutdownWhenTheLicenceIsRefused()
        {
            // Reset empties the configs folder, so the plugin finds no config file and has to
            // write its defaults.
            var log = TestHost.Reset();

            // The constructor does the whole start whose traces are checked below, so the plugin
            // is disposed straight away.
            new HtmlForgePlugin().Dispose();

            Assert.True(File.Exists(Path.Combine(TestHost.ConfigsDir, "default.css")));
            // A default setting in the new file shows it was written from defaults and is not just
            // an empty file.
            Assert.Contains("<RenderedImageMaxAgeDays>10</RenderedImageMaxAgeDays>", File.ReadAllText(TestHost.ConfigFile));
            Assert.Contains("INFO Config loaded", log.Lines);
            Assert.Contains("INFO Shutdown requested: " + LicenceShutdown, log.Lines);
            Assert.Equal(LicenceShutdown, PluginContext.ShutdownMessage);
        }

        [Fact]
        public void MalformedConfigLeavesThePluginInactiveWithoutShutdown()
        {
            var log = TestHost.Reset();
            Directory.CreateDirectory(TestHost.ConfigsDir);
            // An unclosed element means the file exists but cannot be parsed as XML.
            File.WriteAllText(TestHost.ConfigFile, "<Config><broken");

            new HtmlForgePlugin().Dispose();

            // StartsWith is used because text follows the prefix of the first warning, and the
            // second warning records the decision not to start.
            Assert.Contains(log.Lines, line => line.StartsWith("WARN Failed to load config: "));
            Assert.Contains("WARN Failed to load config file. Plugin will not start", log.Lines);
            // Unlike a refused licence, a bad config leaves the plugin inactive without asking the
            // host to shut it down.
            Assert.DoesNotContain(log.Lines, line => line.Contains("Shutdown requested"));
        }

        [Fact]
        public void ExistingFilesAreNeverOverwrittenAndAMissingCssThrows()
        {
            TestHost.Reset();
            Directory.CreateDirectory(TestHost.ConfigsDir);
            const string edited = "<Config><RenderedImageMaxAgeDays>3</RenderedImageMaxAgeDays></Config>";
            var cssFile = Path.Combine(TestHost.ConfigsDir, "default.css");
            File.WriteAllText(TestHost.ConfigFile, edited);
            File.WriteAllText(cssFile, ".page { color: black; }");

            // Here the config is loaded directly, without the plugin, from files the test wrote
            // itself.
            Assert.True(Config.TryLoadConfig(new PluginLog(), out var config));

            Assert.Equal(3, config.RenderedImageMaxAgeDays);
            // The file text is unchanged, so loading did not rewrite a config that sets only one
            // value.
            Assert.Equal(edited, File.ReadAllText(TestHost.ConfigFile));
            Assert.Equal(".page { color: black; }", config.ReadCss());
            File.Delete(cssFile);
            // After the delete, the same config object throws, so ReadCss goes to the file on each
            // call.
            Assert.Throws<FileNotFoundException>(() => config.ReadCss());
        }

        [Fact]
        public void RegistryDisposesTheLastRegisteredFirstAndOnlyOnce()
        {
            var disposed = new List<string>();
            var registry = new ServiceRegistry();
            registry.AddSingleton(new DisposeRecorder("first", disposed));
            // This value is not IDisposable, and it sits between the two recorders, so the
            // registry has to pass over it while disposing.
            registry.AddSingleton("not disposable");
            registry.AddSingleton(new DisposeRecorder("last", disposed));

            registry.Dispose();
            // The second call must add nothing, which the exact two-item list below checks.
            registry.Dispose();

            // Disposal runs in reverse order of registration: the last one registered goes first.
            Assert.Equal(new[] { "last", "first" }, disposed);
        }

        [Fact]
        public void ResolverLoadsSystemAssembliesFromThePluginFolderAndLeavesOtherNamesAlone()
        {
            var pluginDir = FileUtils.GetPluginAssemblyDir();
            // Both probe DLLs are written into the plugin assembly's own folder, one named with
            // the System. prefix and one without it.
            var systemFile = SaveEmptyAssembly(pluginDir, "System.HtmlForgeProbe");
            SaveEmptyAssembly(pluginDir, "Other.HtmlForgeProbe");

            using (var resolver = new DependencyResolver())
            {
                // The test host resolves whatever lies in its folder itself, so the runtime's call
                // to the handler is made here directly.
                var resolve = (ResolveEventHandler)Delegate.CreateDelegate(typeof(ResolveEventHandler), resolver, "OnAssemblyResolve");

                // The requested name carries a version after the comma, yet the file beside the
                // plugin is still the one loaded.
                Assert.Equal(systemFile, resolve(null, new ResolveEventArgs("System.HtmlForgeProbe, Version=1.0.0.0")).Location);
                // A file that does lie beside the plugin is still not loaded when its name lacks
                // the System prefix.
                Assert.Null(resolve(null, new ResolveEventArgs("Other.HtmlForgeProbe")));
                // A System name with no matching file beside the plugin gives null.
                Assert.Null(resolve(null, new ResolveEventArgs("System.NotBesideThePlugin")));
            }
        }

        /// <summary>
        /// Writes a DLL with one empty public type under the given name, so the resolver has a real
        /// assembly file to load.
        /// </summary>
        private static string SaveEmptyAssembly(string folder, string name)
        {
            // PersistedAssemblyBuilder can save the built assembly to disk, and the core types
            // come from the assembly that defines object.
            var builder = new PersistedAssemblyBuilder(new AssemblyName(name), typeof(object).Assembly);
            builder.DefineDynamicModule(name).DefineType("Probe", TypeAttributes.Public).CreateType();
            var fileName = Path.Combine(folder, name + ".dll");
            builder.Save(fileName);
            return fileName;
        }

        /// <summary>
        /// Adds its name to the shared list when disposed, so the list records both the order and
        /// the count of disposals.
        /// </summary>
        private sealed class DisposeRecorder : IDisposable
        {
            private readonly string name;
            private readonly List<string> disposed;

            public DisposeRecorder(string name, List<string> disposed)
            {
                this.name = name;
                this.disposed = disposed;
            }

            public void Dispose() => disposed.Add(name);
        }
    }
}
