/*
 * PayMe lookups and payment confirmation. Payment types are found by exact name, and CheckPayMePay
 * asks PayMe for a receipt's state and, once it counts as paid, records the receipt id on the
 * order.
 */
using System.Linq;
using System.Text.Json;
using Plugin.Ixtano.App.Models;
using Plugin.Ixtano.App.Processors.PayMe;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Plugin.Ixtano.App.Extensions.PayMe
{
    internal static class PayMeExtensions
    {
        public static IPaymentType GetPayMeCallCenterPaymentType(this IOperationService operations)
            => operations.GetPaymentTypes().FirstOrDefault(type => type.Name == PayMeCallCenterPaymentProcessor.PaymentName);

        public static IPaymentType GetPayMePaymentType(this IOperationService operations)
            => operations.GetPaymentTypes().FirstOrDefault(type => type.Name == "PayMe");

        public static bool CheckPayMePay(this IPaymentItem paymentItem, IDeliveryOrder deliveryOrder, string receiptId)
        {
            // A failed request or an error answer leaves a null in the chain and counts as unpaid,
            // like any state other than 4.
            if (PluginContext.ReceiptClient.CheckReceipt(receiptId)?.Data?.Result?.State != 4) {
                return false;
            }

            var data = JsonSerializer.Serialize(new PayMePaymentCustomData { ReceiptId = receiptId });
            // The value is stored under the payment type's id as {"ReceiptId":"…"}, the key and
            // shape that GetExternalData<PayMePaymentCustomData> reads back.
            PluginContext.Operations.AddOrderExternalData(deliveryOrder, paymentItem.Type.Id.ToString(), data);
            return true;
        }
    }
}
