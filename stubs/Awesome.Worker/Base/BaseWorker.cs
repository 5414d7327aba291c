// Stand-in for Awesome.Worker's BaseWorker: a timer that calls Elapsed every interval.
using System;
using System.Threading;
using Serilog;

namespace Awesome.Worker.Base
{
    public abstract class BaseWorker
    {
        private readonly TimeSpan _interval;
        private Timer _timer;

        protected BaseWorker(string name, TimeSpan interval, bool autoStart, ILogger logger)
        {
            _interval = interval;
            Logger = logger;

            if (autoStart)
            {
                Start();
            }
        }

        public ILogger Logger { get; }

        public abstract void Elapsed();

        public void Start()
        {
            _timer ??= new Timer(_ => Elapsed(), null, _interval, _interval);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
