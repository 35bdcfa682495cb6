using System;
using System.Threading.Tasks;
using Zalrevel.Helpers.Logging;

namespace Zalrevel.Helpers
{
    public static class TaskExtensions
    {
        /// <summary>
        /// True once the task ran to completion, faulted or was cancelled.
        /// </summary>
        public static bool IsDone(this Task task) => task.IsCompleted;

        /// <summary>
        /// Throws a TimeoutException when the task has not ended within the time; -1 waits forever.
        /// </summary>
        public static async Task<T> WithTimeoutInMs<T>(this Task<T> task, int timeoutInMs)
        {
            if (await Task.WhenAny(task, Task.Delay(timeoutInMs)) != task)
                throw new TimeoutException($"Timed out after {timeoutInMs} ms");
            return await task;
        }

        /// <summary>
        /// Lets the task run without awaiting it; its exception is logged instead of lost.
        /// </summary>
        public static async void FireAndForgetSafeAsync(this Task task)
        {
            try
            {
                await task;
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }
    }
}
