/*
 * Hooks AppDomain assembly resolution so that System assemblies the runtime cannot find are loaded
 * from the plugin's own directory. Register and Dispose are idempotent and share one lock, so the
 * handler is attached at most once and removed only if it was attached.
 */
namespace Resto.Front.Api.HtmlForge.Services
{
    using System;
    using System.IO;
    using System.Reflection;
    using Resto.Front.Api.HtmlForge.Utils;

    public class DependencyResolver : IDisposable
    {
        /// <summary>
        /// Computed once at construction from the executing assembly's location.
        /// </summary>
        private readonly string pluginPath = FileUtils.GetPluginAssemblyDir();
        private readonly object gate = new object();

        private bool isRegistered;

        public void Register()
        {
            lock (gate)
            {
                if (isRegistered)
                    return;

                AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
                isRegistered = true;
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                if (!isRegistered)
                    return;

                AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
                isRegistered = false;
            }
        }

        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Example: a request for System.Memory, Version=..., Culture=neutral yields the simple
            // name System.Memory and the path System.Memory.dll in the plugin directory.
            var assemblyName = new AssemblyName(args.Name).Name;

            // перехватываем только System*.dll
            if (!assemblyName.StartsWith("System"))
                return null;

            var dllPath = Path.Combine(pluginPath, assemblyName) + ".dll";

            if (!File.Exists(dllPath))
                return null;

            // The requested version is not compared; whatever file has that name is loaded.
            return Assembly.LoadFrom(dllPath);
        }
    }
}
