/*
 * A poller that runs onTimedout each time its wait ends, then waits again. Failed() doubles the
 * wait up to backoffMaximum, and Dispose stops the poller for good. Every poller belongs to the
 * scope that was ambient on its thread when it was created, and release(scope) disposes all of
 * that scope's pollers. Waits are in seconds.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECPolling : IDisposable
    {
        /// <summary>
        /// Scope given to the pollers created on this thread while it is set.
        /// </summary>
        [ThreadStatic] public static object ambient;
        private static readonly List<SOLNOTECPolling> _pollers = new();

        public object scope = ambient;
        public Action<string, Exception> onException;
        public Action onTimedout;
        public double backoffMaximum;

        private readonly object _lock = new();
        private double _wait;
        private Timer _timer;
        private bool _disposed;

        public SOLNOTECPolling()
        {
            lock (_pollers) _pollers.Add(this);
        }

        /// <summary>
        /// Disposes every poller of the scope, and ends the scope as this thread's ambient one.
        /// </summary>
        public static void release(object scope)
        {
            if (ambient == scope) ambient = null;
            List<SOLNOTECPolling> __released;
            lock (_pollers) __released = _pollers.FindAll(p => p.scope == scope);
            foreach (SOLNOTECPolling __poller in __released) __poller.Dispose();
        }

        public void Start(double seconds)
        {
            lock (_lock)
            {
                if (_disposed) return;
                _wait = seconds;
                _timer = new Timer(_ => timedout());
                arm();
            }
        }

        /// <summary>
        /// Doubles the wait, up to backoffMaximum, from the next wait on.
        /// </summary>
        public void Failed()
        {
            lock (_lock) _wait = Math.Min(_wait * 2, backoffMaximum);
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _disposed = true;
                _timer?.Dispose();
            }
            lock (_pollers) _pollers.Remove(this);
        }

        private void timedout()
        {
            try { onTimedout?.Invoke(); }
            catch (Exception e) { onException?.Invoke("SOLNOTECPolling.onTimedout", e); }

            lock (_lock) if (!_disposed) arm();
        }

        /// <summary>
        /// Called under _lock.
        /// </summary>
        private void arm() { _timer.Change(TimeSpan.FromSeconds(_wait), Timeout.InfiniteTimeSpan); }
    }
}
