// Stand-in for the iiko Front API (no registry serves it): the types the plug-in uses and Front, a plain in-memory front
// (also its log) for the example and tests. It keeps no deleted or cancelled orders and has no licensing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable { }

    public interface IExternalPaymentProcessor
    {
        string PaymentSystemName { get; }
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IViewManager vm);
        void OnPaymentDeleted(IOrder order, IPaymentType paymentType);
    }

    public interface IOperationService
    {
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeCancelled);
        IOrder GetOrderById(Guid id);
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        IDisposable RegisterPaymentSystem(IExternalPaymentProcessor processor);
        void AddErrorMessage(string message);
        void AddWarningMessage(string message);
        void AddOrderExternalData(IOrder order, string key, string value);
        void ChangeDeliveryProblem(IDeliveryOrder order, string problem);
        void ChangeDeliveryExpectedTime(IDeliveryOrder order, DateTime expectedTime);
        void PrintOrderItems(IOrder order);
        void StartCooking(IOrder order);
    }

    public static class PluginContext
    {
        public static Front Front { get; set; } = new();
        public static Front Log => Front;
        public static IOperationService Operations => Front;
    }

    public class Front : IOperationService, IViewManager
    {
        private readonly List<Order> orders = new();
        private readonly List<PaymentType> paymentTypes = new();
        private readonly List<IExternalPaymentProcessor> processors = new();
        private int revision;
        public readonly List<string> Shown = new();

        public PaymentType AddPaymentType(string name)
        {
            paymentTypes.Add(new PaymentType { Name = name });
            return paymentTypes.Last();
        }

        public T AddOrder<T>(T order) where T : Order
        {
            Edit(order, orders.Add);
            return order;
        }

        public PaymentItem AddPayment(IOrder order, IPaymentType type, decimal sum, bool atTerminal)
        {
            var payment = new PaymentItem { Type = type, Sum = sum };
            Edit(order, o => o.payments.Add(payment));
            var processor = processors.FirstOrDefault(item => item.PaymentSystemName == type.Name);
            if (atTerminal) processor?.OnPaymentAdded(order, payment, this);
            else processor?.OnPaymentAdded(order, payment);
            return payment;
        }

        public void DeletePayment(IOrder order, IPaymentItem payment)
        {
            Edit(order, o => o.payments.Remove(payment));
            processors.FirstOrDefault(item => item.PaymentSystemName == payment.Type.Name)?.OnPaymentDeleted(order, payment.Type);
        }

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeCancelled) => orders.ToList();
        public IOrder GetOrderById(Guid id) => orders.Single(order => order.Id == id);

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => paymentTypes;

        public IDisposable RegisterPaymentSystem(IExternalPaymentProcessor processor)
        {
            processors.Add(processor);
            return Disposable.Create(() => processors.Remove(processor));
        }

        public void AddErrorMessage(string message) => Show("Error", message);
        public void AddWarningMessage(string message) => Show("Warning", message);
        public void ShowErrorPopup(string message) => Show("ErrorPopup", message);
        public void Info(string message) => Show("Log.Info", message);
        public void Warn(string message) => Show("Log.Warn", message);
        public void Error(string message) => Show("Log.Error", message);
        public void Error(string message, Exception exception) => Show("Log.Error", $"{message} {exception.Message}");

        public void AddOrderExternalData(IOrder order, string key, string value) => Edit(order, o => o.Data[key] = value);
        public void ChangeDeliveryProblem(IDeliveryOrder order, string problem) => Edit(order, o => ((DeliveryOrder) o).Problem = problem);
        public void ChangeDeliveryExpectedTime(IDeliveryOrder order, DateTime expectedTime) => Edit(order, o => ((DeliveryOrder) o).ExpectedDeliverTime = expectedTime);
        public void PrintOrderItems(IOrder order) => SetItemStatus(order, OrderItemStatus.Added, OrderItemStatus.PreCooking);
        public void StartCooking(IOrder order) => SetItemStatus(order, OrderItemStatus.PreCooking, OrderItemStatus.Cooking);

        private void SetItemStatus(IOrder order, OrderItemStatus from, OrderItemStatus to) => Edit(order, o => {
            foreach (var item in o.Items.Where(item => item.Status == from)) item.Status = to;
        });

        private void Edit(IOrder order, Action<Order> edit)
        {
            lock (orders) {
                var o = (Order) order;
                if (o.OpenInEditor) throw new EntityAlreadyInUseException();
                edit(o);
                o.Revision = ++revision;
            }
        }

        /// <summary>
        /// Messages, popups and log lines are only appended to Shown and printed to the console,
        /// whereas the iiko front shows messages and popups on the terminal and writes log lines to
        /// its log.
        /// </summary>
        private void Show(string kind, string text)
        {
            lock (Shown) Shown.Add($"{kind}: {text}");
            Console.WriteLine($"{kind}: {text}");
        }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Closed }

    public enum OrderItemStatus { Added, PreCooking, Cooking, Cooked }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        int Revision { get; }
        OrderStatus Status { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<OrderItem> Items { get; }
        IReadOnlyDictionary<string, string> ExternalData { get; }
    }

    public interface IDeliveryOrder : IOrder { string Phone { get; } bool HasProblem { get; } TimeSpan? Duration { get; } DateTime ExpectedDeliverTime { get; } }

    public class OrderItem
    {
        public OrderItemStatus Status { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; } = 1;
        public string Ikpu { get; set; }
        public string PackageCode { get; set; }
    }

    public class Order : IOrder
    {
        internal readonly List<IPaymentItem> payments = new();
        internal readonly Dictionary<string, string> Data = new();
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public int Revision { get; internal set; }
        public OrderStatus Status { get; set; }
        /// <summary>
        /// Here this is a plain sum of price times amount, whereas the iiko order's ResultSum takes
        /// discounts and surcharges into account.
        /// </summary>
        public decimal ResultSum => Items.Sum(item => item.Price * item.Amount);
        public IReadOnlyList<IPaymentItem> Payments => payments;
        public IReadOnlyList<OrderItem> Items { get; set; } = new List<OrderItem>();
        public IReadOnlyDictionary<string, string> ExternalData => Data;
        public bool OpenInEditor { get; set; }
    }

    public class DeliveryOrder : Order, IDeliveryOrder
    {
        public string Phone { get; set; }
        public string Problem { get; set; }
        public bool HasProblem => Problem != null;
        public TimeSpan? Duration { get; set; }
        public DateTime ExpectedDeliverTime { get; set; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType { Guid Id { get; } string Name { get; } }

    public interface IPaymentItem { IPaymentType Type { get; } decimal Sum { get; } }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class PaymentItem : IPaymentItem
    {
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class LicenseRestrictionException : Exception { }

    public class EntityAlreadyInUseException : Exception { }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager { void ShowErrorPopup(string message); }
}
