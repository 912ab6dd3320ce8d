using System;
using System.Threading;
using QuameTec.Infrastructure.Offline.Pairing;

namespace QuameTec.Infrastructure.Media
{
    /// <summary>
    /// Runs play and stop requests one at a time, in the order they were enqueued, on its own
    /// background thread. Only the newest waiting request is kept: one enqueued while an earlier one
    /// still waits supersedes it, and the superseded request is released through
    /// <see cref="SwitchRequest.NotifyDropped"/> without running. After <see cref="Dispose"/> the
    /// waiting request and every later one are dropped the same way.
    /// </summary>
    public sealed class MediaSwitchQueue : IDisposable
    {
        private readonly object _lock = new object();
        private readonly Action<SwitchRequest> _execute;
        private readonly Thread _thread;
        private SwitchRequest _pending;
        private bool _disposed;

        public MediaSwitchQueue(Action<SwitchRequest> execute)
        {
            _execute = execute;
            _thread = new Thread(Run) { IsBackground = true, Name = "MediaSwitchQueue" };
            _thread.Start();
        }

        public void Enqueue(SwitchRequest request)
        {
            SwitchRequest dropped;
            lock (_lock)
            {
                if (_disposed)
                {
                    dropped = request;
                }
                else
                {
                    dropped = _pending;
                    _pending = request;
                    Monitor.Pulse(_lock);
                }
            }
            // Released outside the lock: Dropped may dispose streams.
            if (dropped != null) dropped.NotifyDropped();
        }

        private void Run()
        {
            while (true)
            {
                SwitchRequest next;
                lock (_lock)
                {
                    while (_pending == null && !_disposed) Monitor.Wait(_lock);
                    if (_disposed) return;
                    next = _pending;
                    _pending = null;
                }
                // An exception must not end the thread, or no later request would ever run.
                try { _execute(next); }
                catch (Exception ex) { PairingDiagnosticsLog.Log("MediaSwitchQueue: request threw: " + ex); }
            }
        }

        /// <summary>
        /// Stops the thread without waiting for a request that is running; the waiting request, if
        /// any, is dropped.
        /// </summary>
        public void Dispose()
        {
            SwitchRequest dropped;
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
                dropped = _pending;
                _pending = null;
                Monitor.Pulse(_lock);
            }
            if (dropped != null) dropped.NotifyDropped();
        }
    }
}
