using System.Threading.Tasks;

namespace Obsavio.Utilities
{
    /// <summary>
    /// A task completion source that can be used again: after Reset, Task waits for the next result.
    /// </summary>
    internal class ResettableTaskCompletionSource<T>
    {
        private readonly object sync = new object();
        private TaskCompletionSource<T> source = NewSource();

        public Task<T> Task
        {
            get { lock (sync) return source.Task; }
        }

        public bool TrySetResult(T result)
        {
            lock (sync) return source.TrySetResult(result);
        }

        /// <summary>
        /// A source that has no result yet is kept, so those already waiting get the next result.
        /// </summary>
        public void Reset()
        {
            lock (sync)
            {
                if (source.Task.IsCompleted)
                    source = NewSource();
            }
        }

        private static TaskCompletionSource<T> NewSource()
        {
            return new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }
}
