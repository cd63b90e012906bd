/*
 * Runs an action once after an initial delay, then repeatedly on a timer period until Stop is
 * called.
 */
using System;
using System.Threading.Tasks;

namespace Obsavio.Utilities
{
    class PollingAction
    {
        readonly Timer timer;
        protected Action Action;
        
        internal PollingAction(Action action)
        {
            Action = action;
            timer = new Timer();
            timer.Elapsed += TimerElapsed;
        }

        internal virtual async Task StartAndWait(TimeSpan delay, TimeSpan period)
        {
            timer.Interval = period;
            await Task.Delay(delay).ConfigureAwait(false);
            // The first run happens here, at the end of the delay and before the timer starts.
            TimerExpired(null);
            timer.Start();
        }

        internal virtual async Task StartAsync(TimeSpan delay, TimeSpan period)
        {
            // Awaits only the outer task, so this completes once StartAndWait reaches its delay,
            // not after the first run.
            await Task.Factory.StartNew(() => StartAndWait(delay, period));
        }

        void TimerElapsed(object sender, EventArgs e)
        {
            TimerExpired(null);
        }

        internal void Stop()
        {
            timer.Stop();
        }

        protected virtual void TimerExpired(object state)
        {
            Action();
        }
    }
}
