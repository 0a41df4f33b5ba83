/*
 * Plug-in settings read from IxtanoPluginConfig.json: PayMe address, credentials, and the minutes
 * that shift paid deliveries.
 */
namespace Plugin.Ixtano.App
{
    public class IxtanoPluginConfig
    {
        public int WaitingForPaymentInMinutes { get; set; }

        public string PayMeUrl { get; set; }

        public string PayMeMerchantId { get; set; }

        public string PayMeKey { get; set; }
    }
}
