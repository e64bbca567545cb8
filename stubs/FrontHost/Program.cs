// Stand-in for iikoFront: runs the plug-in over a terminal file until Enter, then prints the orders.
using System;
using System.Linq;
using Plugin.App;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

var terminal = InMemoryTerminal.Load(args[0]);
PluginContext.Operations = terminal;
using (new EvoKitchenPlugin())
{
    Console.WriteLine("Press Enter to stop.");
    Console.ReadLine();
}

foreach (var order in terminal.GetOrders(false, false))
{
    Console.WriteLine($"Order {order.Number}: revision {order.Revision}, confirmed {(order as IDeliveryOrder)?.ConfirmTime:T}, " +
        $"printed {order.Items.Count(item => item.PrintTime != null)} of {order.Items.Count}");
}
