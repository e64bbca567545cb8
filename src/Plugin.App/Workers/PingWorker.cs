/*
 * Sends a ping on a five-minute interval, but only while the kitchen table is enabled. The config
 * is read through Get on every run rather than cached.
 */
using System;
using Autofac;
using Awesome.Worker.Base;
using Clients.EvoKitchen.Interfaces;
using Clients.EvoKitchen.Models;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Serilog;

namespace Plugin.App.Workers
{
    [Precreation]
    public class PingWorker : BaseWorker, IWorker
    {
        private readonly RemoteConfigurationService<EvoKitchenConfig> _configurationService;

        public PingWorker(RemoteConfigurationService<EvoKitchenConfig> configurationService, ILogger logger) : base(
            nameof(PingWorker), TimeSpan.FromMinutes(5), false, logger)
        {
            _configurationService = configurationService;
            Start();
        }

        public override void Elapsed()
        {
            if (_configurationService?.Get()?.KitchenTableEnabled != true)
            {
                return;
            }
            
            // The ping runs on a thread-pool task that is not awaited. Elapsed returns at once,
            // and this code never observes the result or any exception.
            System.Threading.Tasks.Task.Run(() => Plugin.Sdk.Wpf.PluginContext.Container.Resolve<IPingClient>().SendPing());
        }
    }
}
