/*
 * Moves delivery orders into cooking once their cooking start time has arrived, checking on the
 * 15-second interval given to the base worker. Elapsed returns early unless cooking sources are
 * configured and automatic cooking is on. GetDeliveryOrders then picks orders that are open, have
 * a positive sum, have at least one unprinted item, come from a configured source and are due to
 * start. Each picked order goes to the cooking service on its own. The config is a field that
 * change notifications replace, so each run reads whatever config arrived last.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Awesome.Worker.Base;
using Clients.EvoKitchen.Models;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Serilog;

namespace Plugin.App.Workers
{
    [Precreation]
    public class CookingWorker : BaseWorker, IWorker
    {
        private readonly IOperationService _operationService;
        private readonly ICookingService _cookingService;
        private EvoKitchenConfig _config;

        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        public CookingWorker(
            ILogger logger,
            IOperationService operationService,
            ICookingService cookingService,
            RemoteConfigurationService<EvoKitchenConfig> configurationService
        ) : base(nameof(CookingWorker), TimeSpan.FromSeconds(15), false, logger)
        {
            _operationService = operationService;
            _cookingService = cookingService;
            _config = configurationService.Get();

            // Null configs are dropped, and the throttle applies only the last change of any burst
            // that falls within 500 ms. The subscription lives in _disposables and ends in
            // Dispose.
            configurationService.Changed
                .WhereNotNull()
                .Throttle(TimeSpan.FromMilliseconds(500))
                .Subscribe(conf => { _config = conf; })
                .DisposeWith(_disposables);

            Start();
        }

        private IReadOnlyList<IDeliveryOrder> GetDeliveryOrders()
        {
            try
            {
                // In the last Where, `-1 * item.Duration?.TotalSeconds ?? 0` gives zero when
                // Duration is null, so the start time falls back to the expected time itself. For
                // example, an expected time of 18:00 and a Duration of 40 minutes make the order
                // eligible after 17:20. Self-pickup orders (DeliveryByClient) pass this filter
                // unconditionally, and the branch below decides them.
                var orders = _operationService.GetDeliveryOrders(false)
                    .Where(item =>
                        item.ResultSum > 0 &&
                        item.DeliveryStatus < DeliveryStatus.Closed)
                    .Where(item => item.Items.Any(x => x.PrintTime == null))
                    .Where(item => _config.SourcesForCooking.Any(source => source.Equals(item.OriginName, StringComparison.OrdinalIgnoreCase)))
                    .Where(item =>
                        item.OrderType.OrderServiceType ==
                        OrderServiceTypes.DeliveryByClient || item.ExpectedDeliverTime.AddSeconds(-1 * item.Duration?.TotalSeconds ?? 0) <
                        DateTime.Now);
                // For self-pickup orders, the configured LocalDuration in minutes replaces the
                // order's own Duration. For example, with LocalDuration 20 and an expected time of
                // 12:30, the order qualifies after 12:10. Other service types pass this filter
                // unchanged.
                if (_config.LocalDurationEnabled)
                {
                    orders = orders.Where(item =>
                        item.OrderType.OrderServiceType != OrderServiceTypes.DeliveryByClient || item.ExpectedDeliverTime.AddMinutes(-1 * _config.LocalDuration) < DateTime.Now
                    );
                }
                else
                {
                    // Without the local setting, self-pickup orders use their own Duration, the
                    // same way the earlier filter treats courier orders.
                    orders = orders.Where(item =>
                        item.OrderType.OrderServiceType != OrderServiceTypes.DeliveryByClient || item.ExpectedDeliverTime.AddSeconds(-1 * item.Duration?.TotalSeconds ?? 0) < DateTime.Now
                    );
                }
                // The query is deferred, so it runs here, inside the try. Any exception raised by
                // the operation service or by the filters is logged, and the run sees an empty
                // list.
                return orders.ToImmutableList();
            }
            catch (Exception exception)
            {
                Logger.WithoutSentry().Error(exception, exception.Message);
                return ImmutableList<IDeliveryOrder>.Empty;
            }
        }

        public override void Elapsed()
        {
            // With no sources, no order could match the source filter, so the worker skips the
            // query entirely.
            if (_config.SourcesForCooking == null || !_config.SourcesForCooking.Any())
            {
                return;
            }
            
            // A missing AutomaticCookingEnabled value counts as enabled.
            if (_config.AutomaticCookingEnabled ?? true)
            {
                var deliveryOrders = GetDeliveryOrders();
                if (deliveryOrders.Any())
                {
                    Logger.Information("[{WorkerName}] Список заказов для перевода в готовку: {@OrderNumber}", nameof(CookingWorker), deliveryOrders.Select(x => x.Number));
                }

                foreach (var order in deliveryOrders)
                {
                    // Each order has its own try, so one failed order is logged and the remaining
                    // orders are still started.
                    try
                    {
                        Logger.Information("[{WorkerName}] Начало перевода заказа {OrderNumber} в готовку",
                            nameof(CookingWorker), order.Number);
                        _cookingService.StartOrderCooking(order, _operationService);
                    }
                    catch (Exception exception)
                    {
                        Logger.WithoutSentry().Error(exception, exception.Message);
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The base worker is disposed first, then the config subscription.
            base.Dispose(disposing);

            _disposables?.Dispose();
        }
    }
}
