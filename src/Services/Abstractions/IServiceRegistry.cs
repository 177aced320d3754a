/*
 * Contract for a disposable holder that keeps each added service until it is disposed.
 */
namespace Resto.Front.Api.HtmlForge.Services.Abstractions
{
    using System;

    public interface IServiceRegistry : IDisposable
    {
        void AddSingleton<T>(T service);
    }
}
