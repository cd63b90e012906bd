/*
 * Declares scheduling something after a delay, reporting success as a bool, and cancelling it.
 */
using System;

namespace Obsavio.Utilities
{
    internal interface IDelayedAction
    {
        bool Schedule(TimeSpan delay);

        void Cancel();
    }
}
