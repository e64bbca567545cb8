/*
 * Runs a subclass's Elapsed on a thread-pool timer, first when started and then one interval after
 * each run ends. Tick logs any exception with the worker name and reschedules either way, so one
 * failure does not stop later runs. Schedule and Dispose take the same lock and share the
 * _disposed flag, so a run that ends after Dispose cannot arm the timer again.
 */
using System;
using System.Threading;
using Serilog;

namespace Awesome.Worker.Base
{
    public abstract class BaseWorker : IDisposable
    {
        private readonly string _name;
        private readonly TimeSpan _interval;
        private readonly Timer _timer;
        private bool _disposed;

        protected ILogger Logger { get; }

        protected BaseWorker(string name, TimeSpan interval, bool autoStart, ILogger logger)
        {
            _name = name;
            _interval = interval;
            Logger = logger;
            // No due time is given here, so the timer stays idle until Schedule calls Change.
            _timer = new Timer(_ => Tick());

            if (autoStart)
            {
                // This runs before any derived constructor body, so with autoStart the first
                // Elapsed can start on the pool before the subclass has finished constructing.
                Start();
            }
        }

        public void Start() => Schedule(TimeSpan.Zero);

        public abstract void Elapsed();

        private void Tick()
        {
            try
            {
                Elapsed();
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "[{WorkerName}] Tick failed: {ErrorMessage}", _name, exception.Message);
            }

            Schedule(_interval);
        }

        // One-shot timer armed again after each tick, so ticks never overlap.
        private void Schedule(TimeSpan dueTime)
        {
            lock (_timer)
            {
                if (!_disposed)
                {
                    _timer.Change(dueTime, Timeout.InfiniteTimeSpan);
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            lock (_timer)
            {
                _disposed = true;
                _timer.Dispose();
            }
        }
    }
}
