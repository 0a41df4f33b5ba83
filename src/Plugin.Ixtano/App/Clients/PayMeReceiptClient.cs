/*
 * Calls PayMe's receipts JSON-RPC methods. Each public method builds its params, and Send posts
 * them to the configured URL as request id 1 with an X-Auth header of merchant id and key joined
 * by a colon. The answer is read as PayMeResponse.
 */
using System.Text.Json.Serialization;
using RestSharp;

namespace Plugin.Ixtano.App.Clients
{
    internal sealed class PayMeReceiptClient
    {
        private readonly RestClient client;
        private readonly string auth;

        public PayMeReceiptClient(IxtanoPluginConfig config)
        {
            client = new RestClient(config.PayMeUrl);
            auth = $"{config.PayMeMerchantId}:{config.PayMeKey}";
        }

        /// <summary>
        /// The amount is sent in hundredths and truncated by the cast: 45000 becomes 4500000, and
        /// 12.345 becomes 1234.
        /// </summary>
        public RestResponse<PayMeResponse> CreateReceipt(string orderId, decimal sum, object detail)
            => Send("receipts.create", new { amount = (long) (sum * 100), account = new { order_id = orderId }, detail });

        public RestResponse<PayMeResponse> SendSmsInvoice(string receiptId, string phone) => Send("receipts.send", new { id = receiptId, phone });

        public RestResponse<PayMeResponse> CheckReceipt(string receiptId) => Send("receipts.check", new { id = receiptId });

        public RestResponse<PayMeResponse> CancelReceipt(string receiptId) => Send("receipts.cancel", new { id = receiptId });

        private RestResponse<PayMeResponse> Send(string method, object parameters)
            => client.ExecutePost<PayMeResponse>(new RestRequest().AddHeader("X-Auth", auth).AddJsonBody(new { id = 1, method, @params = parameters }));
    }

    /// <summary>
    /// One recursive type reads every level, so a created receipt's id is Data.Result.Receipt.Id
    /// and a checked state is Data.Result.State; an error answer has no result, which leaves Result
    /// null.
    /// </summary>
    internal sealed class PayMeResponse
    {
        public PayMeResponse Result { get; set; }

        public PayMeResponse Receipt { get; set; }

        [JsonPropertyName("_id")]
        public string Id { get; set; }

        public int? State { get; set; }

        public bool? Success { get; set; }
    }
}
