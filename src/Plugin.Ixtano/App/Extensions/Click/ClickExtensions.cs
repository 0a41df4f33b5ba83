/*
 * Finds the payment types named exactly "Click КЦ" or "Click"; each gives the first match, or null
 * when the front has none.
 */
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Payments;

namespace Plugin.Ixtano.App.Extensions.Click
{
    internal static class ClickExtensions
    {
        public static IPaymentType GetClickCallCenterPaymentType(this IOperationService operations)
            => operations.GetPaymentTypes().FirstOrDefault(type => type.Name == "Click КЦ");

        public static IPaymentType GetClickPaymentType(this IOperationService operations)
            => operations.GetPaymentTypes().FirstOrDefault(type => type.Name == "Click");
    }
}
