/*
 * Base for external payment processors whose lifetime matches their registration: construction
 * registers the instance with the front, and Dispose removes it.
 */
using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.UI;

namespace Plugin.Ixtano.App.Processors.Base
{
    internal abstract class CallCenterPaymentProcessorBase: IExternalPaymentProcessor, IDisposable
    {
        private readonly IDisposable registration;

        /// <summary>
        /// Registration runs in the base constructor, before any subclass constructor body, so the
        /// front already holds this instance before the fields a subclass sets there are assigned.
        /// </summary>
        protected CallCenterPaymentProcessorBase()
        {
            registration = PluginContext.Operations.RegisterPaymentSystem(this);
        }

        public abstract string PaymentSystemName { get; }

        public abstract void OnPaymentAdded(IOrder order, IPaymentItem paymentItem);

        public abstract void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IViewManager vm);

        public abstract void OnPaymentDeleted(IOrder order, IPaymentType paymentType);

        public void Dispose() => registration.Dispose();
    }
}
