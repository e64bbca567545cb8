/*
 * Sends categories and then items through the nomenclature service on a 12-hour interval. It sends
 * only when the current config enables the kitchen table and the remote settings allow menu
 * updates. Config changes replace the cached config in the same throttled way as the other
 * workers.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Autofac;
using Awesome.Worker.Base;
using Clients.EvoKitchen.Interfaces;
using Clients.EvoKitchen.Models;
using Clients.EvoKitchen.Models.Response;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using ReactiveUI;
using Serilog;

namespace Plugin.App.Workers
{
    [Precreation]
    public class NomenclatureSendWorker : BaseWorker, IWorker
    {
        private readonly INomenclatureService _nomenclatureService;
        private EvoKitchenConfig _config;

        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        public NomenclatureSendWorker(
            INomenclatureService nomenclatureService,
            RemoteConfigurationService<EvoKitchenConfig> configurationService,
            ILogger logger
        ) : base(nameof(NomenclatureSendWorker), TimeSpan.FromHours(12), false, logger)
        {
            _config = configurationService.Get();
            _nomenclatureService = nomenclatureService;

            configurationService.Changed
                .WhereNotNull()
                .Throttle(TimeSpan.FromMilliseconds(500))
                .Subscribe(conf => { _config = conf; })
                .DisposeWith(_disposables);

            Start();
        }

        public override void Elapsed()
        {
            if (!_config.KitchenTableEnabled)
            {
                return;
            }

            // The settings client is resolved from the container on every run, so each check uses
            // freshly fetched settings. A response with no Data skips the run.
            SettingsData settings = Plugin.Sdk.Wpf.PluginContext.Container.Resolve<ISettingsClient>().GetSettings().Data;

            if (settings == null)
            {
                return;
            }

            if (!settings.UpdateMenuEnabled)
            {
                return;
            }

            // Categories go out before items. Neither result is checked, so a failed category send
            // does not stop the item send.
            _nomenclatureService.TrySendCategories();

            _nomenclatureService.TrySendItems();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            _disposables?.Dispose();
        }
    }
}
