/*
 * Handles a call-center payment type for delivery orders. Adding it to a delivery order starts a
 * background task that builds a fiscal receipt, creates it remotely, texts the payment link to the
 * order's phone and polls until the payment is confirmed or the wait runs out. A failed step is
 * recorded as a delivery problem on the order instead of being thrown. Adding it to any other
 * order only shows an error, and deleting it cancels the receipt stored on the order under the
 * payment type's id.
 */
using System;
using System.Threading.Tasks;
using Plugin.Ixtano.App.Exceptions;
using Plugin.Ixtano.App.Processors.Base;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Serilog;
using Polly;
using Plugin.Ixtano.App.Extensions.Click;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Extensions.PayMe;
using Plugin.Ixtano.App.Models;
using RestSharp;

namespace Plugin.Ixtano.App.Processors.PayMe
{
    internal sealed class PayMeCallCenterPaymentProcessor: CallCenterPaymentProcessorBase
    {
        public const string PaymentName = "PayMe КЦ";
        
        public override string PaymentSystemName => PaymentName;
        
        /// <summary>
        /// Returns the new processor as the caller's disposable, or null when the constructor
        /// throws, so callers must handle null; a license restriction is logged with the processor
        /// name, any other exception with its message only.
        /// </summary>
        public static IDisposable Register()
        {
            IDisposable processor = null;
            try {
                processor = new PayMeCallCenterPaymentProcessor();
                Log.Information("{ProcessorName} was registered.", nameof(PayMeCallCenterPaymentProcessor));
            }
            catch (LicenseRestrictionException licenseRestrictionException) {
                Log.Error(licenseRestrictionException, "{ProcessorName} was not registered.", nameof(PayMeCallCenterPaymentProcessor));
            }
            catch (Exception exception) {
                Log.Error(exception, exception.Message);
            }

            return processor;
        }

        /// <summary>
        /// This overload and the next differ only in how the non-delivery error reaches the user: a
        /// general error message here, a popup through the view manager there.
        /// </summary>
        public override void OnPaymentAdded(IOrder order, IPaymentItem paymentItem)
        {
            if (order is IDeliveryOrder deliveryOrder) {
                PayMePay(deliveryOrder, paymentItem);
            }
            else {
                PluginContext.Operations.AddErrorMessage($"Тип оплаты {paymentItem.Type.Name} не предназначен для использования в зале.\nДля корректной работы его необходимо удалить из заказа.");
            }
        }
        
        public override void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IViewManager vm)
        {
            if (order is IDeliveryOrder deliveryOrder) {
                PayMePay(deliveryOrder, paymentItem);
            }
            else {
                vm.ShowErrorPopup($"Тип оплаты {paymentItem.Type.Name} не предназначен для использования в зале.\nДля корректной работы его необходимо удалить из заказа.");
            }
        }

        public override void OnPaymentDeleted(IOrder order, IPaymentType paymentType)
        {
            // The order is re-read by id, and its external data is looked up with the payment type
            // id string as key.
            var orderFromBack = PluginContext.Operations.GetOrderById(order.Id);
            var data = orderFromBack.GetExternalData<PayMePaymentCustomData>(paymentType.Id.ToString());

            // Without stored data there is no receipt id to cancel, so the method returns without
            // calling the receipt client.
            if (data == null) {
                return;
            }

            PluginContext.ReceiptClient.CancelReceipt(data.ReceiptId);
        }
        
        private void PayMePay(IDeliveryOrder deliveryOrder, IPaymentItem paymentItem)
        {
            // Runs on the thread pool so the payment-added handler returns at once, since polling
            // can last the configured number of minutes; nothing awaits the task, so exceptions
            // are only logged.
            Task.Run(() => {
                try {
                    if (string.IsNullOrWhiteSpace(deliveryOrder.Phone)) {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations, "Отсутствует номер телефона, не возможно создать платеж.");
                        return;
                    }

                    // The detail is built here only to catch a fiscalization failure early, and it
                    // is built again below for the receipt request.
                    try {
                        deliveryOrder.ToDetail();
                    }
                    catch (FiscalizationException exception) {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations, $"Предложите гостю другой способ оплаты.{exception.Message}");
                        return;
                    }

                    var response = PluginContext.ReceiptClient.CreateReceipt(deliveryOrder.Id.ToString(), paymentItem.Sum, deliveryOrder.ToDetail())?.Data?.Result?.Receipt;

                    // Passes only a non-null receipt whose State is 0; a null at any step of the
                    // conditional chain counts as failure.
                    if (response is not {State: 0}) {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations, "Не удалось провести оплату заказа, попробуйте еще раз или выберите другой тип оплаты.");
                        return;
                    }

                    var sendResponse = PluginContext.ReceiptClient.SendSmsInvoice(response.Id, deliveryOrder.Phone)?.Data?.Result?.Success;

                    // The chain yields a nullable bool, so a missing result fails the same way as
                    // false.
                    if (sendResponse != true) {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations, "Отправить ссылку на номер не удалось.");
                        return;
                    }

                    var payResult = PayWait(deliveryOrder, paymentItem, response.Id);

                    if (!payResult) {
                        deliveryOrder.SetDeliveryProblem(PluginContext.Operations, "Время ожидания оплаты истекло.");
                        return;
                    }

                    // After confirmation, the expected delivery time is shifted by the same number
                    // of minutes as the payment wait.
                    deliveryOrder.ShiftExpectedDeliveryTime(PluginContext.IxtanoPluginConfig.WaitingForPaymentInMinutes);
                } catch (Exception exception) {
                    Log.Error(exception, exception.Message);
                }
            });
        }

        /// <summary>
        /// Checks the payment, then repeats the check every 10 seconds while it returns false, and
        /// returns the last result. For example, 15 minutes gives 900 seconds and 90 retries, so up
        /// to 91 checks; a setting of 0 gives a single check. The retry callback does nothing.
        /// </summary>
        private bool PayWait(IDeliveryOrder deliveryOrder, IPaymentItem paymentItem, string receiptId)
        {
            var timeToWait = (int) TimeSpan.FromMinutes(PluginContext.IxtanoPluginConfig.WaitingForPaymentInMinutes).TotalSeconds;
            var sleepTimeSpan = TimeSpan.FromSeconds(10);
            var policyCount = (int) (timeToWait / sleepTimeSpan.TotalSeconds);
            var policy = Policy.HandleResult<bool>(item => item == false)
                               .WaitAndRetry(policyCount, item => sleepTimeSpan, (restResponse, timeSpan, retryNumber, context) => { }
                               );

            return policy.Execute(() => paymentItem.CheckPayMePay(deliveryOrder, receiptId));
        }
    }
}
