/*
 * Drives IxtanoPlugin through the in-memory Front and one PayMeServer shared by all tests,
 * asserting on orders, on lines in Front.Shown and on receipts held by the server. xUnit builds a
 * new instance per test, and the field initializers run in order. A fresh Front becomes
 * PluginContext.Front before both payment types are added to it, so each plug-in built in a test
 * sees only that test's orders.
 */
using System.Text.Json.Nodes;
using Plugin.Ixtano.App.Workers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Serilog;
using Xunit;

namespace Plugin.Ixtano.Tests;

public class PluginTests
{
    private const string Refusal = "Тип оплаты PayMe КЦ не предназначен для использования в зале.";
    private static readonly PayMe.PayMeServer PayMe = new();
    private readonly Front front = PluginContext.Front = new Front();
    private readonly PaymentType payMeType = PluginContext.Front.AddPaymentType("PayMe КЦ");
    private readonly PaymentType cash = PluginContext.Front.AddPaymentType("Наличные");

    private static DeliveryOrder Delivery(string phone = "+998901234567", string ikpu = "10202001001000000", int inMinutes = 30) => new() {
        Phone = phone, ExpectedDeliverTime = DateTime.Now.AddMinutes(inMinutes),
        Items = new[] { new OrderItem { Name = "Плов", Price = 45000, Ikpu = ikpu, PackageCode = "1501562" } }
    };

    /// <summary>
    /// Polls every 100 ms up to 300 times, about 30 seconds, then asserts the condition once more
    /// so that a timeout fails the test.
    /// </summary>
    private static void Wait(Func<bool> condition)
    {
        for (var i = 0; i < 300 && !condition(); i++) Thread.Sleep(100);
        Assert.True(condition());
    }

    /// <summary>
    /// While the plug-in lives, a terminal payment on a hall order is refused. After Dispose the
    /// processor is unregistered, so the second payment adds no line and exactly one refusal
    /// remains.
    /// </summary>
    [Fact]
    public void StartRegistersProcessorAndDisposeUnregistersIt()
    {
        var hall = front.AddOrder(new Order());
        using (new IxtanoPlugin()) {
            Assert.Contains(front.Shown, line => line.Contains("\"PayMeCallCenterPaymentProcessor\" was registered."));
            front.AddPayment(hall, payMeType, 10, true);
        }
        front.AddPayment(hall, payMeType, 10, true);
        Assert.Single(front.Shown, line => line.Contains(Refusal));
    }

    /// <summary>
    /// Skip(before) drops lines written while the plug-in started. The expected list shows an
    /// exception's message appended after the text, and Fatal arriving as a warning.
    /// </summary>
    [Fact]
    public void LogEventsReachFrontLogByLevel()
    {
        using var plugin = new IxtanoPlugin();
        var before = front.Shown.Count;
        Log.Error(new Exception("boom"), "failed");
        Log.Error("error");
        Log.Information("info");
        Log.Fatal("fatal");
        Assert.Equal(new[] { "Log.Error: failed boom", "Log.Error: error", "Log.Info: info", "Log.Warn: fatal" }, front.Shown.Skip(before));
    }

    /// <summary>
    /// The 45000 order becomes 4500000 in the receipt. After Pay, a change of expected time shows
    /// the plug-in saw the payment, and by then the receipt id must be stored and the time shifted
    /// by exactly WaitingForPaymentInMinutes.
    /// </summary>
    [Fact]
    public void PaidPaymentKeepsReceiptAndShiftsExpectedTime()
    {
        var order = front.AddOrder(Delivery());
        var expected = order.ExpectedDeliverTime;
        using var plugin = new IxtanoPlugin();
        front.AddPayment(order, payMeType, order.ResultSum, false);

        Assert.True(PayMe.Sms.TryTake(out var sms, TimeSpan.FromSeconds(10)));
        Assert.Equal(order.Phone, sms.Phone);
        var receipt = PayMe.Receipts[sms.ReceiptId];
        Assert.Equal(4500000, (long) receipt["amount"]!);
        Assert.Equal("10202001001000000", (string) receipt["detail"]!["items"]![0]!["code"]!);
        PayMe.Pay(sms.ReceiptId);

        Wait(() => order.ExpectedDeliverTime != expected);
        Assert.Equal($"{{\"ReceiptId\":\"{sms.ReceiptId}\"}}", order.ExternalData[payMeType.Id.ToString()]);
        Assert.Equal(expected.AddMinutes(App.PluginContext.IxtanoPluginConfig.WaitingForPaymentInMinutes), order.ExpectedDeliverTime);
    }

    /// <summary>
    /// A non-terminal payment must give an error message and a terminal one an error popup, and
    /// deleting the terminal payment must not throw.
    /// </summary>
    [Fact]
    public void HallOrderRefusesPayment()
    {
        var hall = front.AddOrder(new Order());
        using var plugin = new IxtanoPlugin();
        front.AddPayment(hall, payMeType, 10, false);
        front.DeletePayment(hall, front.AddPayment(hall, payMeType, 10, true));
        Assert.Contains(front.Shown, line => line.StartsWith("Error: " + Refusal));
        Assert.Contains(front.Shown, line => line.StartsWith("ErrorPopup: " + Refusal));
    }

    /// <summary>
    /// The payment is added before the plug-in exists, so no processor sees it. The receipt is
    /// created directly at the server and its id is stored the way CheckPayMePay stores it, so only
    /// the deletion is handled by the plug-in.
    /// </summary>
    [Fact]
    public void DeletedPaymentCancelsItsReceipt()
    {
        var order = front.AddOrder(Delivery());
        var payment = front.AddPayment(order, payMeType, order.ResultSum, false);
        var receiptId = (string) PayMe.Call("receipts.create", JsonNode.Parse("{\"amount\":100}")!)["receipt"]!["_id"]!;
        front.AddOrderExternalData(order, payMeType.Id.ToString(), $"{{\"ReceiptId\":\"{receiptId}\"}}");
        using var plugin = new IxtanoPlugin();
        front.DeletePayment(order, payment);
        Assert.Equal(50, (int) PayMe.Receipts[receiptId]["state"]!);
    }

    /// <summary>
    /// A cash payment covering ResultSum is enough; reaching Cooking in this Front takes
    /// PrintOrderItems and then StartCooking.
    /// </summary>
    [Fact]
    public void WorkerSendsPaidOrderToCooking()
    {
        var order = front.AddOrder(Delivery());
        front.AddPayment(order, cash, order.ResultSum, false);
        using var plugin = new IxtanoPlugin();
        Wait(() => order.Items[0].Status == OrderItemStatus.Cooking);
    }

    /// <summary>
    /// Three starts must fail: a blank phone, an item without Ikpu (ToDetail's message follows a
    /// first sentence), and a payment of 0.
    /// </summary>
    [Fact]
    public void PaymentThatCannotStartSetsDeliveryProblem()
    {
        var noPhone = front.AddOrder(Delivery(phone: " "));
        var noIkpu = front.AddOrder(Delivery(ikpu: null));
        var notCreated = front.AddOrder(Delivery());
        using var plugin = new IxtanoPlugin();
        front.AddPayment(noPhone, payMeType, 10, false);
        front.AddPayment(noIkpu, payMeType, 10, false);
        front.AddPayment(notCreated, payMeType, 0, false);
        Wait(() => noPhone.HasProblem && noIkpu.HasProblem && notCreated.HasProblem);
        Assert.StartsWith("Отсутствует номер телефона", noPhone.Problem);
        Assert.StartsWith("Предложите гостю другой способ оплаты.\nУ позиции «Плов»", noIkpu.Problem);
        Assert.StartsWith("Не удалось провести оплату заказа", notCreated.Problem);
    }

    /// <summary>
    /// Check pays ResultSum minus unpaid in cash. With a 45000 order, leaving 10 unpaid still
    /// passes and 11 fails. A delivery due in 30 minutes passes, while one due in 50 fails unless
    /// Duration is 60 minutes. A hall order passes only when Closed.
    /// </summary>
    [Fact]
    public void TimeToCookingNeedsPaidSumAndDeliveryWindowOrClosedHallOrder()
    {
        bool Check(Order order, decimal unpaid = 0)
        {
            front.AddPayment(front.AddOrder(order), cash, order.ResultSum - unpaid, false);
            return TimeToCoockingDetectWorker.CheckTimeToCoocking(order);
        }
        Assert.True(Check(Delivery(), 10));
        Assert.False(Check(Delivery(), 11));
        Assert.False(Check(Delivery(inMinutes: 50)));
        Assert.True(Check(new DeliveryOrder { ExpectedDeliverTime = DateTime.Now.AddMinutes(50), Duration = TimeSpan.FromMinutes(60) }));
        Assert.False(Check(new Order()));
        Assert.True(Check(new Order { Status = OrderStatus.Closed }));
    }

    /// <summary>
    /// OpenInEditor is set after AddOrder, because AddOrder itself edits the order and would throw,
    /// so order 7 is expected to give a warning. Problem and Status are assigned directly, and
    /// unchanged revisions show none of the skipped orders was edited while the control order
    /// reached Cooking.
    /// </summary>
    [Fact]
    public void WorkerSkipsUnpaidProblemAndCookedOrdersAndWarnsOnOpenEditor()
    {
        var unpaid = front.AddOrder(Delivery());
        front.AddPayment(unpaid, payMeType, unpaid.ResultSum, false);
        var withProblem = front.AddOrder(Delivery());
        withProblem.Problem = "Проблема";
        var cooked = front.AddOrder(Delivery());
        cooked.Items[0].Status = OrderItemStatus.Cooked;
        front.AddOrder(new Order { Number = 7, Status = OrderStatus.Closed }).OpenInEditor = true;
        var control = front.AddOrder(Delivery());
        foreach (var order in new[] { withProblem, cooked, control }) front.AddPayment(order, cash, order.ResultSum, false);
        var skipped = new[] { unpaid, withProblem, cooked };
        var revisions = skipped.Select(order => order.Revision).ToList();

        using var plugin = new IxtanoPlugin();
        Wait(() => control.Items[0].Status == OrderItemStatus.Cooking);
        Assert.Equal(revisions, skipped.Select(order => order.Revision));
        Assert.Contains("Warning: Пожалуйста закройте окно редактора. Не удалось отправить заказ 7 на готовку.", front.Shown);
    }
}
