/*
 * Holds the plugin's services for its lifetime. Dispose releases the disposable ones once, the
 * last registered first, so a service goes before the services it was built from.
 */
namespace Resto.Front.Api.HtmlForge.Services
{
    using System;
    using System.Collections.Generic;
    using Resto.Front.Api.HtmlForge.Services.Abstractions;

    public class ServiceRegistry : IServiceRegistry
    {
        private readonly List<object> services = new List<object>();
        private readonly object gate = new object();
        private bool disposed;

        public void AddSingleton<T>(T service)
        {
            lock (gate)
            {
                services.Add(service);
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                if (disposed)
                    return;

                disposed = true;
                for (var i = services.Count - 1; i >= 0; i--)
                {
                    (services[i] as IDisposable)?.Dispose();
                }
            }
        }
    }
}
