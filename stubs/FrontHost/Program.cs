/*
 * Stand-in for the host POS program, its part in a plug-in's life and no more: it sets the
 * plug-in context (a console log, <folder>/configs and <folder>/data), creates the public
 * IFrontPlugin class of Resto.Front.Api.HtmlForge.dll, disposes it and prints the shutdown
 * message if the plug-in asked for one.
 * Usage: dotnet run --project stubs/FrontHost -- <folder>
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Resto.Front.Api;

var folder = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
PluginContext.Log = new ConsoleLog();
PluginContext.Integration = new IntegrationService(Path.Combine(folder, "configs"), Path.Combine(folder, "data"));

var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Resto.Front.Api.HtmlForge.dll"));
var pluginType = assembly.GetExportedTypes().Single(type => typeof(IFrontPlugin).IsAssignableFrom(type) && !type.IsAbstract);
Console.WriteLine($"Host: creating {pluginType.FullName}");
var plugin = (IFrontPlugin)Activator.CreateInstance(pluginType);
Console.WriteLine("Host: unloading the plug-in");
plugin.Dispose();
if (PluginContext.ShutdownMessage != null)
{
    Console.WriteLine("Host: the plug-in asked to shut down: " + PluginContext.ShutdownMessage);
}

internal sealed class ConsoleLog : ILog
{
    public void Info(string message) => Console.WriteLine("INFO  " + message);

    public void Warn(string message) => Console.WriteLine("WARN  " + message);

    public void Error(string message) => Console.WriteLine("ERROR " + message);
}
