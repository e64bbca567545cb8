/*
 * Declares the service contracts that the plug-in's container fills from Plugin.App.Services. The
 * TrySend methods return false when the post fails.
 */
using System.Collections.Generic;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces
{
    public interface ICookingService
    {
        void StartOrderCooking(IDeliveryOrder order, IOperationService operationService);
    }

    public interface INomenclatureService
    {
        bool TrySendCategories();
        bool TrySendItems();
    }

    public interface IOrderService
    {
        bool TrySendOrders(List<IOrder> orders);
    }

    public interface IProductGroupFinderService
    {
        bool IsOrderProductGroupsAllowed(IEnumerable<IOrderItem> items);
    }
}
