using Resto.Front.Api.HtmlForge.Utils;
using System;
using System.IO;
using System.Reflection;

namespace Resto.Front.Api.HtmlForge.Services
{
    public class DependencyResolver : IDisposable
    {
        private readonly string pluginPath = FileUtils.GetPluginAssemblyDir();

        private readonly object gate = new object();
        private bool isRegistered;

        public void Register()
        {
            lock (gate)
            {
                if (isRegistered) return;

                AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
                isRegistered = true;
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                if (!isRegistered) return;

                AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
                isRegistered = false;
            }
        }

        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var assemblyName = new AssemblyName(args.Name).Name;

            // Load System.* assemblies from a local folder
            if (!assemblyName.StartsWith("System"))
            {
                return null;
            }

            var assemblyPath = Path.Combine(pluginPath, assemblyName) + ".dll";

            if (!File.Exists(assemblyPath))
            {
                return null;
            }

            return Assembly.LoadFrom(assemblyPath);
        }
    }
}
