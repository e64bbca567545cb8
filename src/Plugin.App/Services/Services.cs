/*
 * Turns host data into outgoing calls. Items of an order go to the host's printing, and menu
 * groups, products and orders are projected into small anonymous objects and posted as JSON arrays
 * through EvoKitchenClient. An order's items are checked against product-group names from the
 * remote configuration. The classes hold only what the container injects.
 */
using System.Collections.Generic;
using System.Linq;
using Clients.EvoKitchen;
using Clients.EvoKitchen.Models;
using Plugin.App.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;

namespace Plugin.App.Services
{
    public class CookingService : ICookingService
    {
        private readonly ICredentials _credentials;

        public CookingService(ICredentials credentials)
        {
            _credentials = credentials;
        }

        public void StartOrderCooking(IDeliveryOrder order, IOperationService operationService) =>
            operationService.PrintOrderItems(_credentials, order, order.Items.Where(item => item.PrintTime == null).ToList());
    }

    public class ProductGroupFinderService : IProductGroupFinderService
    {
        private readonly RemoteConfigurationService<EvoKitchenConfig> _configurationService;

        public ProductGroupFinderService(RemoteConfigurationService<EvoKitchenConfig> configurationService)
        {
            _configurationService = configurationService;
        }

        public bool IsOrderProductGroupsAllowed(IEnumerable<IOrderItem> items)
        {
            // A configuration without this list allows no group.
            var allowed = _configurationService.Get().AllowedProductGroups ?? new List<string>();
            // The Any check stops an order with no items from passing, since All alone is true for
            // an empty sequence.
            return items.Any() && items.All(item => IsGroupAllowed(item.Product.Parent, allowed));
        }

        /// <summary>
        /// Walks up the parent chain. A product in "Hot drinks" under "Drinks" passes when either
        /// name is listed, ignoring case. Reaching a null parent without a match gives false.
        /// </summary>
        private static bool IsGroupAllowed(IProductGroup group, List<string> allowed) =>
            group != null && (allowed.Contains(group.Name, System.StringComparer.OrdinalIgnoreCase) || IsGroupAllowed(group.Parent, allowed));
    }

    public class NomenclatureService : INomenclatureService
    {
        private readonly IOperationService _operationService;
        private readonly EvoKitchenClient _client;

        public NomenclatureService(IOperationService operationService, EvoKitchenClient client)
        {
            _operationService = operationService;
            _client = client;
        }

        /// <summary>
        /// The Select is lazy and runs when Post serializes it, so an exception while reading
        /// groups is caught and logged inside Post.
        /// </summary>
        public bool TrySendCategories() => _client.Post("categories",
            _operationService.GetProductGroups().Select(group => new { group.Id, group.Name, ParentId = group.Parent?.Id }));

        public bool TrySendItems() => _client.Post("items",
            _operationService.GetActiveProducts().Select(product => new { product.Id, product.Name, GroupId = product.Parent?.Id }));
    }

    public class OrderService : IOrderService
    {
        private readonly EvoKitchenClient _client;

        public OrderService(EvoKitchenClient client)
        {
            _client = client;
        }

        /// <summary>
        /// Table orders are not IDeliveryOrder, so their DeliveryStatus and ExpectedDeliverTime are
        /// serialized as null.
        /// </summary>
        public bool TrySendOrders(List<IOrder> orders) => _client.Post("orders", orders.Select(order => new
        {
            order.Id,
            order.Number,
            order.Revision,
            DeliveryStatus = (order as IDeliveryOrder)?.DeliveryStatus,
            ExpectedDeliverTime = (order as IDeliveryOrder)?.ExpectedDeliverTime,
            Items = order.Items.Select(item => new { item.Product.Id, item.Product.Name, item.Amount, item.PrintTime })
        }));
    }
}
