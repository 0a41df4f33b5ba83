// Stand-in for PayMe's receipts API (JSON-RPC over HTTP): keeps receipts in memory, on the address in the plug-in's settings.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace PayMe;

public sealed class PayMeServer : IDisposable
{
    private readonly HttpListener listener = new();
    public readonly ConcurrentDictionary<string, JsonObject> Receipts = new();
    public readonly BlockingCollection<(string Phone, string ReceiptId)> Sms = new();

    public PayMeServer()
    {
        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "IxtanoPluginConfig.json")))!;
        listener.Prefixes.Add((string) settings["PayMeUrl"]!);
        listener.Start();
        Task.Run(Listen);
    }

    private async Task Listen()
    {
        while (listener.IsListening) {
            var context = await listener.GetContextAsync();
            // The stub answers without reading the X-Auth header, so any merchant id and key pass;
            // PayMe's receipts API authenticates each call by that header.
            var request = JsonNode.Parse(context.Request.InputStream)!;
            var answer = new JsonObject { ["id"] = request["id"]?.DeepClone() };
            try {
                answer["result"] = Call((string) request["method"]!, request["params"]!);
            }
            catch (Exception exception) {
                answer["error"] = new JsonObject { ["code"] = -32602, ["message"] = exception.Message };
            }
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer.ToJsonString()));
            context.Response.Close();
        }
    }

    public JsonNode Call(string method, JsonNode parameters)
    {
        if (method == "receipts.create") {
            if ((decimal) parameters["amount"]! <= 0) throw new ArgumentException("Invalid amount");
            var created = new JsonObject {
                ["_id"] = Guid.NewGuid().ToString("N"), ["state"] = 0, ["amount"] = parameters["amount"]!.DeepClone(),
                ["account"] = parameters["account"]?.DeepClone(), ["detail"] = parameters["detail"]?.DeepClone()
            };
            Receipts[(string) created["_id"]!] = created;
            return new JsonObject { ["receipt"] = created.DeepClone() };
        }

        var id = (string) parameters["id"]!;
        var receipt = Receipts.TryGetValue(id, out var found) ? found : throw new ArgumentException("Receipt not found");
        switch (method) {
            case "receipts.send":
                var phone = (string) parameters["phone"]!;
                receipt["phone"] = phone;
                Console.WriteLine($"SMS to {phone}: pay receipt {id}");
                Sms.Add((phone, id));
                return new JsonObject { ["success"] = true };
            case "receipts.check":
                return new JsonObject { ["state"] = receipt["state"]!.DeepClone() };
            case "receipts.cancel":
                receipt["state"] = 50;
                return new JsonObject { ["receipt"] = receipt.DeepClone() };
            default:
                throw new ArgumentException("Method not found");
        }
    }

    // The guest pays the receipt from the link in the SMS.
    public void Pay(string receiptId) => Receipts[receiptId]["state"] = 4;

    public void Dispose() => listener.Close();
}
