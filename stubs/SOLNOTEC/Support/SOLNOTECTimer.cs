// Stand-in for the maker's SDK class SOLNOTEC.Support.SOLNOTECTimer: calls back after a number of
// seconds, once or repeating, on the framework's thread-pool timer.
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECTimer : IDisposable
    {
        private readonly Timer timer;

        // immediate: the first call comes at once instead of after the first period.
        public SOLNOTECTimer(Action callback, int seconds, bool repeat, bool immediate)
        {
            TimeSpan period = TimeSpan.FromSeconds(seconds);
            timer = new Timer(delegate { callback(); }, null, immediate ? TimeSpan.Zero : period, repeat ? period : Timeout.InfiniteTimeSpan);
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
