using System;
using System.Threading;
using Serilog;

namespace Awesome.Worker.Base
{
    /// <summary>
    /// Runs <see cref="Elapsed"/> on a background thread at once on <see cref="Start"/>, then every interval;
    /// a run that throws is logged and the worker goes on. A run never overlaps the one before.
    /// </summary>
    public abstract class BaseWorker : IDisposable
    {
        private readonly object _sync = new object();
        private readonly TimeSpan _interval;
        private readonly Timer _timer;
        private bool _disposed;

        protected BaseWorker(string name, TimeSpan interval, ILogger logger)
        {
            Name = name;
            _interval = interval;
            Logger = logger;
            _timer = new Timer(_ => Run());
        }

        public string Name { get; }
        protected ILogger Logger { get; }

        public void Start() => _timer.Change(TimeSpan.Zero, _interval);

        public abstract void Elapsed();

        private void Run()
        {
            if (!Monitor.TryEnter(_sync))
            {
                return;
            }

            try
            {
                if (!_disposed)
                {
                    Elapsed();
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "[{WorkerName}] Ошибка: {ErrorMessage}", Name, e.Message);
            }
            finally
            {
                Monitor.Exit(_sync);
            }
        }

        /// <summary>Stops the worker, once a run under way has ended.</summary>
        public void Dispose()
        {
            lock (_sync)
            {
                _disposed = true;
                _timer.Dispose();
            }
        }
    }
}
