/*
 * Small shared pieces: a class marker used to pick types to create at start, an empty worker
 * marker, a logger context flag, and a static holder for the built container.
 */
using System;
using Autofac;
using Serilog;

namespace Plugin.Sdk.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PrecreationAttribute : Attribute
    {
    }
}

namespace Plugin.Sdk.Interfaces
{
    public interface IWorker
    {
    }
}

namespace Plugin.Sdk.Extensions
{
    public static class LoggerExtensions
    {
        public static ILogger WithoutSentry(this ILogger logger) => logger.ForContext("WithoutSentry", true);
    }
}

namespace Plugin.Sdk.Wpf
{
    public static class PluginContext
    {
        public static IContainer Container { get; set; }
    }
}
