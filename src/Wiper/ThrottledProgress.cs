/*
 * Coalesces progress reports so the callback runs at most once per interval, with the newest
 * value. Report only stores the value under a lock. A System.Threading.Timer calls Flush every
 * interval, which takes and clears the pending value and invokes the callback on a thread-pool
 * thread. Values reported between ticks are dropped.
 */
using System;
using System.Threading;

namespace Wiper
{
    /// <summary>
    /// Prevents WinForms from being flooded by Progress<T> callbacks by coalescing into a timer tick.
    /// </summary>
    internal sealed class ThrottledProgress<T> : IProgress<T>, IDisposable
    {
        private readonly Action<T> _onReport;
        private readonly int _intervalMs;

        private T _latest;
        private bool _hasLatest;
        private Timer _timer;
        private readonly object _lock = new object();

        public ThrottledProgress(Action<T> onReport, int intervalMs = 200)
        {
            _onReport = onReport ?? throw new ArgumentNullException(nameof(onReport));
            // Intervals below 50 ms are raised to 50, so 10 becomes 50.
            _intervalMs = Math.Max(50, intervalMs);

            _timer = new Timer(_ => Flush(), null, _intervalMs, _intervalMs);
        }

        public void Report(T value)
        {
            lock (_lock)
            {
                _latest = value;
                _hasLatest = true;
            }
        }

        private void Flush()
        {
            T v;
            bool has;
            lock (_lock)
            {
                has = _hasLatest;
                v = _latest;
                _hasLatest = false;
            }

            if (has)
            {
                try { _onReport(v); } catch { /* best-effort */ }
            }
        }

        public void Dispose()
        {
            // Exchange makes a second Dispose see null and do nothing.
            var t = Interlocked.Exchange(ref _timer, null);
            t?.Dispose();
        }
    }
}
