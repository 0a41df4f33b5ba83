/*
 * Plug-in entry point. The constructor points Serilog at IikoSink and loads settings, then pushes
 * the PayMe processor registration, and whatever Workers.Initialize adds, onto a stack. Dispose
 * pops that stack, disposing the newest entries first and skipping nulls.
 */
using System;
using System.Collections.Generic;
using Plugin.Extension;
using Plugin.Ixtano.App.Processors.PayMe;
using Plugin.Ixtano.App.Workers;
using Resto.Front.Api;
using Serilog;

namespace Plugin.Ixtano
{
    public sealed class IxtanoPlugin : IFrontPlugin
    {
        private readonly Stack<IDisposable> subscriptions = new ();

        public IxtanoPlugin()
        {
            Log.Logger = new LoggerConfiguration().WriteTo.IikoSink().CreateLogger();
            App.PluginContext.Initialize();
            subscriptions.Push(PayMeCallCenterPaymentProcessor.Register());
            Workers.Initialize(subscriptions);
        }

        public void Dispose()
        {
            while (subscriptions.Count > 0) {
                subscriptions.Pop()?.Dispose();
            }
        }
    }
}
