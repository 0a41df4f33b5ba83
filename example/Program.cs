using Plugin.Ixtano;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

using var payMe = new PayMe.PayMeServer();
var front = PluginContext.Front;
var payMeType = front.AddPaymentType("PayMe КЦ");
using var plugin = new IxtanoPlugin();

var order = front.AddOrder(new DeliveryOrder {
    Number = 1, Phone = "+998901234567", ExpectedDeliverTime = DateTime.Now.AddMinutes(30),
    Items = new[] { new OrderItem { Name = "Плов", Price = 45000, Ikpu = "10202001001000000", PackageCode = "1501562" } }
});
var payment = front.AddPayment(order, payMeType, order.ResultSum, atTerminal: false);
// Take blocks until the plug-in sends the invoice, so the receipt exists before Pay changes its
// state.
var sms = payMe.Sms.Take();
payMe.Pay(sms.ReceiptId);
while (order.Items[0].Status != OrderItemStatus.Cooking) Thread.Sleep(500);
Console.WriteLine($"Paid order: item {order.Items[0].Status}, kept {order.ExternalData[payMeType.Id.ToString()]}, expected at {order.ExpectedDeliverTime:T}");

front.DeletePayment(order, payment);
Console.WriteLine($"Payment deleted: receipt state at PayMe {payMe.Receipts[sms.ReceiptId]["state"]}");

front.AddPayment(front.AddOrder(new Order { Number = 2 }), payMeType, 5000, atTerminal: true);
