/*
 * Holds one shared instance that creates four services on first use and disposes them on demand.
 * Service creation and Dispose take the same lock, so they never overlap. Once Dispose finishes,
 * creating a service throws instead of building a new object. Dispose only touches services that
 * were created, and it does not dispose Config.
 */
using System;

namespace Resto.Front.Api.HtmlForge.Services
{
    public class ServicesProvider : IDisposable
    {
        /// <summary>
        /// The constructor is private, so this field is the only instance.
        /// </summary>
        public static ServicesProvider Instance = new();

        private bool disposed;
        private readonly object gate = new object();
        private readonly Lazy<FirefoxService> firefoxService;
        private readonly Lazy<DependencyResolver> dependencyResolver;
        private readonly Lazy<HtmlProcessor> htmlProcessor;
        private readonly Lazy<Config> config;

        public FirefoxService FirefoxService => firefoxService.Value;
        public DependencyResolver DependencyResolver => dependencyResolver.Value;
        public HtmlProcessor HtmlProcessor => htmlProcessor.Value;
        public Config Config => config.Value;

        private ServicesProvider() {
            firefoxService = LazyCreateService(() => new FirefoxService());
            dependencyResolver = LazyCreateService(() => new DependencyResolver());
            htmlProcessor = LazyCreateService(() => new HtmlProcessor());
            // The success flag is ignored, so Config holds whatever TryLoadConfig writes to its
            // out parameter.
            config = LazyCreateService(() => {
                Config.TryLoadConfig(out var settings);
                return settings;
            });
        }

        public void Dispose()
        {
            lock (gate) {
                if (disposed)
                    return;

                // Checking IsValueCreated avoids creating a service just to dispose it.
                if (firefoxService.IsValueCreated)
                    firefoxService.Value.Dispose();

                if (dependencyResolver.IsValueCreated)
                    dependencyResolver.Value.Dispose();

                if (htmlProcessor.IsValueCreated)
                    htmlProcessor.Value.Dispose();

                // This is set only after every dispose call returns, so if one throws, a later
                // Dispose runs them all again.
                disposed = true;
            }
        }

        private Lazy<T> LazyCreateService<T>(Func<T> serviceFactory) where T : class
        {
            return new Lazy<T>(() => {
                // The lock is reentrant, so a factory that reads another provider property on the
                // same thread does not deadlock.
                lock (gate) {
                    if (disposed)
                        throw new InvalidOperationException("Service is disposed");
                    return serviceFactory();
                }
            });
        }
    }
}
