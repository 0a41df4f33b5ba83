/*
 * A background worker, given a 10-second period, that sends orders to cooking once they are paid
 * and due. An order qualifies when its payments come within 10 of its result sum, and it is either
 * a delivery due within its duration window or a closed non-delivery order. An order that uses any
 * of the four PayMe/Click payment types must also carry that type's stored payment data. The
 * revision of each order sent is remembered so the order is skipped later, and Workers.Initialize
 * pushes the worker, wrapped in a composite disposable, onto the caller's subscription stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using Awesome.Worker.Base;
using Plugin.Ixtano.App.Extensions.Click;
using Plugin.Ixtano.App.Extensions.Order;
using Plugin.Ixtano.App.Extensions.PayMe;
using Plugin.Ixtano.App.Models;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Serilog;

namespace Plugin.Ixtano.App.Workers
{
    public sealed class TimeToCoockingDetectWorker: BaseWorker
    {
        public TimeToCoockingDetectWorker()
            : base(nameof(TimeToCoockingDetectWorker), TimeSpan.FromSeconds(10), true, Log.Logger)
        {
        }

        /// <summary>
        /// Holds Revision values, not order ids, of orders already sent to cooking; an order whose
        /// current revision is in this list is filtered out.
        /// </summary>
        private readonly List<int> handledOrderRevisions = new ();

        public override void Elapsed()
        {
            try {
                // Payment types are looked up lazily and cached in the fields below; a lookup that
                // returns null is tried again on the next tick, because ??= assigns only while the
                // field is null.
                payMeCallCenterPaymentType ??= PluginContext.Operations.GetPayMeCallCenterPaymentType();
                payMePaymentType ??= PluginContext.Operations.GetPayMePaymentType();
                clickCallCenterPaymentType ??= PluginContext.Operations.GetClickCallCenterPaymentType();
                clickPaymentType ??= PluginContext.Operations.GetClickPaymentType();

                var orders = PluginContext.Operations.GetOrders(false, false)
                                .Where(item => !handledOrderRevisions.Contains(item.Revision))
                                .Where(CheckTimeToCoocking)
                                .ToList();
                
                orders.ForEach(order => {
                    if (order is IDeliveryOrder deliveryOrder) {
                        // Relying on enum order, a delivery is skipped when no item is at or
                        // before PreCooking, and also when a problem is already set on it.
                        if (!deliveryOrder.Items.Any(item => item.Status <= OrderItemStatus.PreCooking)) {
                            return;
                        }
                        
                        if (deliveryOrder.HasProblem) {
                            return;
                        }
                    }

                    // For each cached payment type used by the order, stored custom data under
                    // that type's id is required; if it is missing, the order is left for a later
                    // tick.
                    var paymentTypeIds = order.Payments.Select(item => item.Type.Id);
                    if (payMeCallCenterPaymentType != null && paymentTypeIds.Contains(payMeCallCenterPaymentType.Id)) {
                        if (order.GetExternalData<PayMePaymentCustomData>(payMeCallCenterPaymentType.Id.ToString()) == null) {
                            return;
                        }
                    }

                    if (payMePaymentType != null && paymentTypeIds.Contains(payMePaymentType.Id)) {
                        if (order.GetExternalData<PayMePaymentCustomData>(payMePaymentType.Id.ToString()) == null) {
                            return;
                        }
                    }

                    if (clickCallCenterPaymentType != null && paymentTypeIds.Contains(clickCallCenterPaymentType.Id)) {
                        if (order.GetExternalData<ClickPaymentCustomData>(clickCallCenterPaymentType.Id.ToString()) == null) {
                            return;
                        }
                    }
                    
                    if (clickPaymentType != null && paymentTypeIds.Contains(clickPaymentType.Id)) {
                        if (order.GetExternalData<ClickPaymentCustomData>(clickPaymentType.Id.ToString()) == null) {
                            return;
                        }
                    }
                    

                    // The revision is recorded only after both cooking calls succeed, so an order
                    // that throws is tried again on the next tick.
                    try {
                        order.DoCooking(PluginContext.Operations);
                        order.DoKitchenScreenCooking(PluginContext.Operations);

                        handledOrderRevisions.Add(order.Revision);
                    }
                    catch (NullReferenceException) {
                        Log.Information("Заказ {OrderNum}:{OrderId} не удалось перевести в готовку: Заказ не содержит оплаченый тип оплаты PayMe/Click", order.Number, order.Id);
                    }
                    catch (EntityAlreadyInUseException) {
                        PluginContext.Operations.AddWarningMessage($"Пожалуйста закройте окно редактора. Не удалось отправить заказ {order.Number} на готовку.");
                    }
                    catch (Exception exception) {
                        if (order is IDeliveryOrder) {
                            order.SetDeliveryProblem(PluginContext.Operations, "Не удалось автоматически отправить заказ в готовку пожалуйста переведите заказ в готовку в ручном режиме и обратитесь к техническому специалисту.");
                        }
                        
                        Log.Error(exception, "Заказ {OrderNum}:{OrderId} не удалось перевести в готовку: {ErrorMessage}", order.Number, order.Id, exception.Message);
                    }
                });
            }
            catch (Exception ex) {
                Log.Error(ex, ex.Message);
            }
        }

        private Resto.Front.Api.Data.Payments.IPaymentType payMeCallCenterPaymentType;
        private Resto.Front.Api.Data.Payments.IPaymentType payMePaymentType;
        private Resto.Front.Api.Data.Payments.IPaymentType clickCallCenterPaymentType;
        private Resto.Front.Api.Data.Payments.IPaymentType clickPaymentType;


        /// <summary>
        /// Example: ResultSum 100000 with payments of 99995 passes, because 99995 is not below
        /// 99990, while 99985 fails. A delivery with no duration gets 45 minutes, so at 12:00 a
        /// 12:30 delivery qualifies and a 12:50 one does not.
        /// </summary>
        public static bool CheckTimeToCoocking(IOrder order)
        {
            var paidSum = order.Payments.Sum(item => item.Sum);
            if (paidSum < (order.ResultSum - 10)) return false;

            if (order is IDeliveryOrder deliveryOrder) {
                var duration = deliveryOrder.Duration ?? TimeSpan.FromMinutes(45);

                return deliveryOrder.ExpectedDeliverTime < DateTime.Now.Add(duration);
            }
            else {
                return order.Status == OrderStatus.Closed;
            }
        }
    }
    public static class Workers
    {
        /// <summary>
        /// The composite disposable owns the worker, so disposing the pushed entry disposes the
        /// worker as well.
        /// </summary>
        public static void Initialize(Stack<IDisposable> subscriptions)
        {
            var compositeDisposable = new CompositeDisposable();

            compositeDisposable.Add(new TimeToCoockingDetectWorker());

            subscriptions.Push(compositeDisposable);
        }
    }
}
