using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DalveRio
{
    /// <summary>
    /// Runs pre-built, unstarted tasks while capping how many run at once.
    /// </summary>
    public static class ThreadingHelper
    {
        /// <summary>
        /// Waits with no timeout, since -1 means wait indefinitely for SemaphoreSlim.
        /// </summary>
        public static void StartAndWaitAllThrottled(IEnumerable<Task> tasksToRun, int maxTasksToRunInParallel, CancellationToken cancellationToken = default)
        {
            StartAndWaitAllThrottled(tasksToRun, maxTasksToRunInParallel, -1, cancellationToken);
        }

        /// <summary>
        /// Every task must be unstarted, because Start throws on a task that is already running or
        /// finished.
        /// </summary>
        public static void StartAndWaitAllThrottled(IEnumerable<Task> tasksToRun, int maxTasksToRunInParallel, int timeoutInMilliseconds, CancellationToken cancellationToken = default)
        {
            // Convert to a list of tasks so that we don't enumerate over it multiple times which is a costly operation.
            List<Task> tasks = tasksToRun.ToList();
            // The initial count equals the parallel limit, so it must be at least 1 or the
            // constructor throws.
            using (var throttler = new SemaphoreSlim(maxTasksToRunInParallel))
            {
                // Build a list of the completion of all the previous tasks and we must release the throttler (if we don't have exceptions might occur) 
                var postTaskTasks = new List<Task>();
                // Continuations are attached before any task starts, so each release is registered
                // even when a task finishes at once.
                tasks.ForEach(t => postTaskTasks.Add(t.ContinueWith(tsk => throttler.Release())));
                // now start running each one of the tasks
                foreach (var task in tasks)
                {
                    // Throttle so we have a max of maxTasksToRunInParallel tasks running at once; a
                    // timeout starts no more tasks.
                    if (!throttler.Wait(timeoutInMilliseconds, cancellationToken))
                    {
                        throw new TimeoutException("No task slot was freed within the timeout.");
                    }
                    // Exceptions in the task will be thrown in WaitAll below.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Starts on the default task scheduler.
                    task.Start();
                }
                // Wait for all of the provided tasks to complete.
                // We wait on the list of "post" tasks instead of the original tasks, otherwise there is a potential race condition where the throttler's using block is exited before some Throttled tasks have called throttler.Release() 
                // The "post" tasks succeed even when a user provided task fails, so the tasks themselves are waited on after them to propagate any exceptions.
                Task.WaitAll(postTaskTasks.ToArray(), cancellationToken);
                Task.WaitAll(tasks.ToArray());
            }
        }
    }
}
