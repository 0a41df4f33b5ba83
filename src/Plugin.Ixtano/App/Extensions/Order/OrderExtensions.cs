/*
 * Order helpers: two only read the order (JSON kept in external data, and the receipt detail), and
 * the rest change the order or send it to cooking through the front's operation service.
 */
using System.Linq;
using System.Text.Json;
using Plugin.Ixtano.App.Exceptions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.Ixtano.App.Extensions.Order
{
    internal static class OrderExtensions
    {
        /// <summary>
        /// Gives null when the key is missing; a stored value that is not JSON for T makes the
        /// deserializer throw.
        /// </summary>
        public static T GetExternalData<T>(this IOrder order, string key) where T : class
            => order.ExternalData.TryGetValue(key, out var value) ? JsonSerializer.Deserialize<T>(value) : null;

        /// <summary>
        /// Throws InvalidCastException for an order that is not a delivery.
        /// </summary>
        public static void SetDeliveryProblem(this IOrder order, IOperationService operations, string problem)
            => operations.ChangeDeliveryProblem((IDeliveryOrder) order, problem);

        /// <summary>
        /// Adds to the current expected time, so 12:30 shifted by 15 gives 12:45; negative minutes
        /// move it earlier.
        /// </summary>
        public static void ShiftExpectedDeliveryTime(this IDeliveryOrder order, int minutes)
            => PluginContext.Operations.ChangeDeliveryExpectedTime(order, order.ExpectedDeliverTime.AddMinutes(minutes));

        /// <summary>
        /// Items are checked as ToList enumerates them, so the first item missing Ikpu or package
        /// code throws and no detail is built. Prices go in hundredths, with 45000 becoming
        /// 4500000.
        /// </summary>
        public static object ToDetail(this IDeliveryOrder order) => new {
            items = order.Items.Select(item => string.IsNullOrWhiteSpace(item.Ikpu) || string.IsNullOrWhiteSpace(item.PackageCode)
                ? throw new FiscalizationException($"\nУ позиции «{item.Name}» не указан ИКПУ или код упаковки.")
                : new { title = item.Name, price = (long) (item.Price * 100), count = item.Amount, code = item.Ikpu, package_code = item.PackageCode }).ToList()
        };

        public static void DoCooking(this IOrder order, IOperationService operations) => operations.PrintOrderItems(order);

        public static void DoKitchenScreenCooking(this IOrder order, IOperationService operations) => operations.StartCooking(order);
    }
}
