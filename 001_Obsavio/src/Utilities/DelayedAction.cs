/*
 * Runs a single action once after a delay, with the option to cancel it before it fires. The
 * action can be set only once, and a new schedule is refused while one is pending. After the
 * action fires or is cancelled, it can be scheduled again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Obsavio.Utilities
{
    class DelayedAction : IDelayedAction
    {
        protected Task task;
        private Action action;
        protected CancellationTokenSource tokenSource;

        public bool Scheduled { get; protected set; }

        public DateTime TimeScheduledToRun { get; protected set; }

        public Action Action
        {
            get => action;
            // Only the first non-null assignment sticks; later sets are ignored.
            set { if (action == null) { action = value; } }
        }
        
        internal DelayedAction(Action action)
        {
            Scheduled = false;
            Action = action;
            tokenSource = new CancellationTokenSource();
        }

        internal DelayedAction()
        {
            Scheduled = false;
            tokenSource = new CancellationTokenSource();
        }

        public virtual bool Schedule(TimeSpan delay)
        {
            if (Action != null && Scheduled == false)
            {
                Scheduled = true;
                TimeScheduledToRun = DateTime.Now + delay;
                // Each schedule gets a fresh token source, so an earlier Cancel does not cancel
                // the new run.
                tokenSource = new CancellationTokenSource();
                task = new TaskFactory().StartNew(() =>
                {
                    // The started task only sets up the delay and its continuation and then ends;
                    // the action runs in the continuation.
                    Task.Delay(delay, tokenSource.Token).ContinueWith(t =>
                    {
                        if (!t.IsCanceled && !t.IsFaulted)
                        {
                            // Cleared before invoking so the action can schedule itself again. A
                            // cancelled or faulted delay skips both steps.
                            Scheduled = false;
                            Action();
                        }
                    });
                }, tokenSource.Token);
                return true;
            }
            return false;
        }

        public bool Schedule(DateTime timeToRun)
        { 
            return Schedule(timeToRun - DateTime.Now);
        }
        
        public virtual void Cancel()
        {
            // Cancels the current token, which the pending delay observes.
            tokenSource.Cancel();
            Scheduled = false;
        }
    }
}
