// Stand-in for the maker's SDK class SOLNOTEC.Support.SOLNOTECPolling: calls onTimedout every
// period; a run still going when the next period comes is not overlapped.
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECPolling : IDisposable
    {
        public Action onTimedout;
        private Timer timer;
        private int running;

        public void Start(int seconds)
        {
            timer?.Dispose();
            TimeSpan period = TimeSpan.FromSeconds(Math.Max(1, seconds));
            timer = new Timer(tick, null, period, period);
        }

        private void tick(object state)
        {
            if (Interlocked.Exchange(ref running, 1) == 1) return;
            try { onTimedout?.Invoke(); }
            finally { running = 0; }
        }

        public void Dispose()
        {
            timer?.Dispose();
        }
    }
}
