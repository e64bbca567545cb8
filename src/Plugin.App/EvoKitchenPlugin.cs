/*
 * Builds the Autofac container when the host constructs the plug-in, and disposes it when the host
 * disposes the plug-in. There is one shared remote configuration, loaded from the URL in
 * EVOKITCHEN_CONFIG_URL and reloaded every minute. Every type in Plugin.App.Services is registered
 * under its interfaces as a singleton.
 */
using System;
using System.Linq;
using Autofac;
using Clients.EvoKitchen;
using Clients.EvoKitchen.Models;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Serilog;

namespace Plugin.App
{
    public class EvoKitchenPlugin : IFrontPlugin
    {
        private readonly IContainer _container;

        public EvoKitchenPlugin()
        {
            ILogger logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
            var operationService = PluginContext.Operations;
            var assembly = typeof(EvoKitchenPlugin).Assembly;
            // With inherit set to false, only classes that carry PrecreationAttribute themselves
            // are picked, not subclasses of a marked class.
            var precreated = assembly.GetTypes().Where(type => type.IsDefined(typeof(PrecreationAttribute), false)).ToList();

            var builder = new ContainerBuilder();
            builder.RegisterInstance(logger);
            builder.RegisterInstance(operationService);
            builder.RegisterInstance(operationService.GetCredentials());
            builder.Register(_ => new RemoteConfigurationService<EvoKitchenConfig>(
                Environment.GetEnvironmentVariable("EVOKITCHEN_CONFIG_URL"), TimeSpan.FromMinutes(1), logger)).SingleInstance();
            builder.RegisterType<EvoKitchenClient>().AsSelf().AsImplementedInterfaces().SingleInstance();
            builder.RegisterAssemblyTypes(assembly).Where(type => type.Namespace == "Plugin.App.Services").AsImplementedInterfaces().SingleInstance();
            precreated.ForEach(type => builder.RegisterType(type).SingleInstance());
            _container = builder.Build();

            // The container is published before the marked types are resolved, so code that runs
            // while they are built finds it already set.
            Plugin.Sdk.Wpf.PluginContext.Container = _container;
            precreated.ForEach(type => _container.Resolve(type));
        }

        public void Dispose() => _container.Dispose();
    }
}
