/*
 * Checks a delivery order's Duration against a whole number of minutes stored under the "duration"
 * key of its external data.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;
using System;

namespace Plugin.App.Helpers
{
    public static class OrderDurationHelper
    {
        /// <summary>True when the order's external data has no "duration" (minutes) or its Duration equals it.</summary>
        public static bool IsActualDurationCorrect(IDeliveryOrder order, IOperationService operationService, ILogger logger)
        {
            // A missing or non-integer value counts as correct. A null Duration never equals
            // FromMinutes, so with "45" stored and no Duration the result is false and a line is
            // logged.
            if (!int.TryParse(operationService.TryGetOrderExternalDataByKey(order, "duration"), out var minutes) ||
                order.Duration == TimeSpan.FromMinutes(minutes))
            {
                return true;
            }

            logger.Information("Order {Number}: duration {Duration}, external data {Minutes} min", order.Number, order.Duration, minutes);
            return false;
        }
    }
}
