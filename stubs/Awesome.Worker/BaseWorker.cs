// Stand-in for Awesome.Worker (no registry serves it): BaseWorker calls Elapsed every interval until it is disposed.
using System;
using System.Threading;
using Serilog;

namespace Awesome.Worker.Base
{
    public abstract class BaseWorker : IDisposable
    {
        private readonly Timer timer;

        protected BaseWorker(string name, TimeSpan interval, bool start, ILogger logger)
        {
            timer = new Timer(_ => Elapsed(), null, start ? TimeSpan.Zero : Timeout.InfiniteTimeSpan, interval);
        }

        public abstract void Elapsed();

        public void Dispose() => timer.Dispose();
    }
}
