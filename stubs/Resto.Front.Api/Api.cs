// Stand-in for iikoFront's plug-in API, with InMemoryTerminal: a terminal in memory over a JSON file's menu and orders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
    }

    public interface IOperationService
    {
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeDeletedItems);
        IReadOnlyList<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted);
        IReadOnlyList<IProductGroup> GetProductGroups();
        IReadOnlyList<IProduct> GetActiveProducts();
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        void AddWarningMessage(string message, string title, TimeSpan duration);
        ICredentials GetCredentials();
        void SetDeliveryConfirmTime(DateTime? confirmTime, IDeliveryOrder order, ICredentials credentials);
        void PrintOrderItems(ICredentials credentials, IOrder order, IEnumerable<IOrderItem> items);
    }

    public class MenuEntry : IProductGroup, IProduct
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public string ParentName { get; set; }
        public decimal Price { get; set; }
        public IProductGroup Parent { get; set; }
    }

    public class OrderItem : IOrderItem
    {
        public IProduct Product { get; set; }
        public decimal Amount { get; set; } = 1;
        public DateTime? PrintTime { get; set; }
    }

    public class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public int Revision { get; set; }
        public bool IsOpen { get; set; }
        public List<string> ItemNames { get; set; }
        public Dictionary<string, string> ExternalData { get; set; } = new Dictionary<string, string>();
        public IReadOnlyList<IOrderItem> Items { get; set; }
        public decimal ResultSum => Items.Sum(item => ((MenuEntry)item.Product).Price * item.Amount);
    }

    public class DeliveryOrder : Order, IDeliveryOrder, IOrderType
    {
        public OrderServiceTypes OrderServiceType { get; set; } = OrderServiceTypes.DeliveryByCourier;
        public IOrderType OrderType => this;
        public DeliveryStatus DeliveryStatus { get; set; }
        public string OriginName { get; set; }
        public DateTime ExpectedDeliverTime { get; set; }
        public double DueInMinutes { set => ExpectedDeliverTime = DateTime.Now.AddMinutes(value); }
        public TimeSpan? Duration { get; set; }
        public double DurationInMinutes { set => Duration = TimeSpan.FromMinutes(value); }
        public DateTime? ConfirmTime { get; set; }
    }

    public class InMemoryTerminal : IOperationService
    {
        private class Credentials : ICredentials
        {
        }

        private readonly ICredentials _credentials = new Credentials();
        private int _revision;

        public List<MenuEntry> ProductGroups { get; set; }
        public List<MenuEntry> Products { get; set; }
        public List<Order> TableOrders { get; set; }
        public List<DeliveryOrder> DeliveryOrders { get; set; }

        public static InMemoryTerminal Load(string path)
        {
            var terminal = JsonConvert.DeserializeObject<InMemoryTerminal>(File.ReadAllText(path));
            foreach (var entry in terminal.ProductGroups.Concat(terminal.Products))
            {
                entry.Parent = terminal.ProductGroups.FirstOrDefault(group => group.Name == entry.ParentName);
            }

            foreach (var order in terminal.TableOrders.Concat(terminal.DeliveryOrders))
            {
                order.Items = order.ItemNames.Select(name => new OrderItem { Product = terminal.Products.First(product => product.Name == name) }).ToList();
                order.Revision = ++terminal._revision;
            }

            return terminal;
        }

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeDeletedItems) => TableOrders.Concat(DeliveryOrders).ToList();

        public IReadOnlyList<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted) => DeliveryOrders;

        public IReadOnlyList<IProductGroup> GetProductGroups() => ProductGroups;

        public IReadOnlyList<IProduct> GetActiveProducts() => Products;

        public string TryGetOrderExternalDataByKey(IOrder order, string key) =>
            ((Order)order).ExternalData.TryGetValue(key, out var value) ? value : null;

        public void AddWarningMessage(string message, string title, TimeSpan duration) => Console.WriteLine($"[{title}] {message}");

        public ICredentials GetCredentials() => _credentials;

        public void SetDeliveryConfirmTime(DateTime? confirmTime, IDeliveryOrder order, ICredentials credentials) =>
            Edit(order, () => ((DeliveryOrder)order).ConfirmTime = confirmTime);

        public void PrintOrderItems(ICredentials credentials, IOrder order, IEnumerable<IOrderItem> items) =>
            Edit(order, () => items.Cast<OrderItem>().ToList().ForEach(item => item.PrintTime = DateTime.Now));

        private void Edit(IOrder order, Action change)
        {
            lock (_credentials)
            {
                if (((Order)order).IsOpen)
                {
                    throw new EntityAlreadyInUseException();
                }

                change();
                ((Order)order).Revision = ++_revision;
            }
        }
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        public static void ChangeDeliveryConfirmTime(this IOperationService operationService, DateTime? confirmTime, IDeliveryOrder order, ICredentials credentials)
            => operationService.SetDeliveryConfirmTime(confirmTime, order, credentials);
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class EntityAlreadyInUseException : Exception
    {
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public enum DeliveryStatus { New, Waiting, OnWay, Delivered, Closed, Cancelled }
}

namespace Resto.Front.Api.Data.Organization
{
    public enum OrderServiceTypes { Common, DeliveryByCourier, DeliveryByClient }

    public interface IOrderType
    {
        OrderServiceTypes OrderServiceType { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public interface IProductGroup
    {
        Guid Id { get; }
        string Name { get; }
        IProductGroup Parent { get; }
    }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        IProductGroup Parent { get; }
    }

    public interface IOrderItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        DateTime? PrintTime { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        int Revision { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderItem> Items { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        DeliveryStatus DeliveryStatus { get; }
        string OriginName { get; }
        IOrderType OrderType { get; }
        DateTime ExpectedDeliverTime { get; }
        TimeSpan? Duration { get; }
        DateTime? ConfirmTime { get; }
    }
}
