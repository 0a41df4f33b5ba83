/*
 * Static state shared by the plug-in. Operations passes the front's operation service through, and
 * Initialize loads IxtanoPluginConfig.json from the assembly's folder and builds the PayMe client
 * from it. IxtanoPluginConfig and ReceiptClient stay null until Initialize runs.
 */
using System.IO;
using System.Text.Json;
using Plugin.Ixtano.App.Clients;

namespace Plugin.Ixtano.App
{
    internal static class PluginContext
    {
        public static Resto.Front.Api.IOperationService Operations => Resto.Front.Api.PluginContext.Operations;

        public static IxtanoPluginConfig IxtanoPluginConfig { get; private set; }

        public static PayMeReceiptClient ReceiptClient { get; private set; }

        public static void Initialize()
        {
            var path = Path.Combine(Path.GetDirectoryName(typeof(PluginContext).Assembly.Location), "IxtanoPluginConfig.json");
            IxtanoPluginConfig = JsonSerializer.Deserialize<IxtanoPluginConfig>(File.ReadAllText(path));
            ReceiptClient = new PayMeReceiptClient(IxtanoPluginConfig);
        }
    }
}
