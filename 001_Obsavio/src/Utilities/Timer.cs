/*
 * Wraps a threading timer, so subscribers get Elapsed on thread pool threads at a fixed period.
 */
using System;
using System.Threading;

namespace Obsavio.Utilities
{
    /// <summary>
    /// Raises Elapsed every Interval between Start and Stop.
    /// </summary>
    internal class Timer
    {
        private readonly System.Threading.Timer timer;

        public event EventHandler Elapsed;

        public TimeSpan Interval { get; set; }

        public Timer()
        {
            timer = new System.Threading.Timer(state => Elapsed?.Invoke(this, EventArgs.Empty));
        }

        public void Start()
        {
            // Interval is read only here, so a changed value takes effect at the next Start; due
            // time and period both equal it.
            timer.Change(Interval, Interval);
        }

        public void Stop()
        {
            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }
}
