/*
 * Sends orders whose revision is higher than the last one successfully sent. It runs on a
 * one-minute interval while the kitchen table is enabled. The first run only records the current
 * highest revision, so orders that already exist at startup are not sent. Delivery orders that
 * fail the duration check are held in _stackedOrders and merged into the next run's batch.
 * _revision advances only after a successful send, so a failed batch is fetched again on the next
 * run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Autofac;
using Awesome.Worker.Base;
using Clients.EvoKitchen.Interfaces;
using Clients.EvoKitchen.Models;
using DynamicData;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Workers
{
    [Precreation]
    public class OrderSendWorker : BaseWorker, IWorker
    {
        private readonly IOperationService _operationService;
        private EvoKitchenConfig _config;
        /// <summary>
        /// Zero means no baseline has been taken yet. Otherwise it holds the highest revision in
        /// the last batch that was sent.
        /// </summary>
        private int _revision;
        /// <summary>
        /// Holds delivery orders left out of a send because their duration was not yet correct.
        /// They are re-checked on the next run.
        /// </summary>
        private readonly List<IOrder> _stackedOrders;

        private readonly CompositeDisposable _disposables = new CompositeDisposable();

        public OrderSendWorker(
            ILogger logger,
            IOperationService operationService,
            RemoteConfigurationService<EvoKitchenConfig> configurationService
        ) : base(nameof(OrderSendWorker), TimeSpan.FromMinutes(1), false, logger)
        {
            _config = configurationService.Get();
            _operationService = operationService;

            configurationService.Changed
                .WhereNotNull()
                .Throttle(TimeSpan.FromMilliseconds(500))
                .Subscribe(conf => { _config = conf; })
                .DisposeWith(_disposables);
            
            _stackedOrders = new List<IOrder>();
            _revision = 0;

            Start();
        }

        public override void Elapsed()
        {
            if (!_config.KitchenTableEnabled)
            {
                return;
            }
            
            // If no baseline can be read (no orders or an error), GetLatestRevision returns 0 and
            // the next run tries again.
            if (_revision == 0)
            {
                _revision = GetLatestRevision();

                return;
            }
            
            var latestOrders = GetLatestOrders();
            
            AddStackedOrders(ref latestOrders);
            
            if (!latestOrders.Any())
            {
                return;
            }
            
            foreach (var order in latestOrders)
            {
                // Only delivery orders are duration-checked. Every other order type is always
                // sent.
                if (!(order is IDeliveryOrder deliveryOrder))
                {
                    continue;
                }

                if (!OrderDurationHelper.IsActualDurationCorrect(deliveryOrder, _operationService, Logger))
                {
                    _stackedOrders.Add(deliveryOrder);
                }
            }

            // Held orders are removed from the batch. If nothing else remains, the run ends
            // without sending and without changing the revision.
            if (_stackedOrders.Any())
            {
                Logger.Information("[{WorkerName}] Заказы {Orders} не были отправлены, т.к. для них еще не было установлено корректное duration из externalData заказа.", nameof(OrderSendWorker), _stackedOrders.Select(x => $"{x.Number}:{x.Id}"));
                latestOrders.RemoveMany(_stackedOrders);

                if (!latestOrders.Any())
                {
                    return;
                }
            }

            if (Plugin.Sdk.Wpf.PluginContext.Container.Resolve<IOrderService>().TrySendOrders(latestOrders))
            {
                // The revision is the maximum over the batch actually sent. For example, sending
                // revisions 41 and 45 sets 45. A held order with revision 46 is then fetched again
                // by revision and also comes back from the stack.
                _revision = GetLatestRevision(latestOrders);
                Logger.Information("[{WorkerName}] Last revision updated to: {Revision}", nameof(OrderSendWorker),
                    _revision);
            }
            else
            {
                // The revision stays the same, so the same orders are fetched again next run. The
                // warning is shown for five seconds.
                _operationService.AddWarningMessage("Не удалось отправить данные на Kitchen Performance Table, проверьте подключение к интернету.", "Braleria Kitchen", TimeSpan.FromSeconds(5));
                Logger.Information("[{WorkerName}] Unable to send orders. Last revision is: {Revision}", nameof(OrderSendWorker),
                    _revision);
            }
        }

        /// <summary>
        /// Both error paths return an empty list, so Elapsed ends the run without sending or moving
        /// the revision.
        /// </summary>
        private List<IOrder> GetLatestOrders()
        {
            try
            {
                var latestOrders = new List<IOrder>();
                latestOrders.AddRange(_operationService
                    .GetOrders(false, false)
                    .Where(x => x.Revision > _revision)
                    .ToList());
                if (latestOrders.Count < 1)
                {
                    Logger.Information("[{WorkerName}] Orders with a revision higher than {Revision} were not found",
                        nameof(OrderSendWorker), _revision);
                    return new List<IOrder>();
                }

                Logger.Information("[{WorkerName}] Get list to send {Count} orders. Order numbers: {OrderNumbers}",
                    nameof(OrderSendWorker), latestOrders.Count(), latestOrders.Select(o => o.Number).ToList());
                return latestOrders;
            }
            catch (ArgumentNullException)
            {
                Logger.Information("[{WorkerName}]The list of orders was not updated with new orders",
                    nameof(OrderSendWorker));
                return new List<IOrder>();
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "[{WorkerName}] An unexpected error occurred while looking up orders: {ExMessage}",  
                    nameof(OrderSendWorker), exception.Message);
                return new List<IOrder>();
            }
        }

        /// <summary>
        /// First drops every held order that the fresh list already contains by Id, which is how a
        /// held order fetched again by revision avoids being added twice. The rest are appended,
        /// and the stack is cleared so the caller can re-check them from scratch.
        /// </summary>
        private void AddStackedOrders(ref List<IOrder> orders)
        {
            if (!_stackedOrders.Any())
            {
                return;
            }

            foreach (var order in orders)
            {
                if (_stackedOrders.Any(x => x.Id == order.Id))
                {
                    _stackedOrders.Remove(_stackedOrders.FirstOrDefault(x => x.Id == order.Id));
                }
            }

            if (!_stackedOrders.Any())
            {
                return;
            }

            orders.AddRange(_stackedOrders);
            _stackedOrders.Clear();
        }

        /// <summary>
        /// With a list, it returns that list's highest revision. Callers pass only non-empty
        /// batches, because Max throws on an empty list. Without a list, Max over all orders throws
        /// InvalidOperationException when there are none, and that case returns 0.
        /// </summary>
        private int GetLatestRevision(List<IOrder> orders = null)
        {
            if (orders != default)
            {
                return orders.Max(x => x.Revision);
            }
            
            var latestRevision = 0;
            try
            {
                latestRevision = _operationService.GetOrders(false, false).Max(x => x.Revision);
                Logger.Information("[{WorkerName}] Last revision is {revision}", nameof(OrderSendWorker),
                    latestRevision);
            }
            catch (InvalidOperationException)
            {
                Logger.Information("[{WorkerName}] Failed to get the latest revision because the list of orders is unavailable.", nameof(OrderSendWorker));
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "[{WorkerName}] While getting the latest revision, an unexpected error occurred.: {ErrorMessage}", nameof(OrderSendWorker), exception.Message);
            }

            return latestRevision;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            _disposables?.Dispose();
        }
    }
}
