/*
 * Runs action once, timeout seconds (10 by default) after construction, on a long-running task,
 * unless Cancel is called first.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using System.Timers;

namespace Calabash.Platform.Common
{
    sealed class ConnectionTimeoutMonitor
    {
        /// <summary>
        /// Read only after the sleep; cancelling once action has begun doesn't stop it.
        /// </summary>
        bool isCancel = false;

        internal void Cancel()
        {
            isCancel = true;
        }

        internal ConnectionTimeoutMonitor(Action action, int timeout = 10)
        {
            var task = new Task(() =>
            {
                Thread.Sleep(timeout * 1000);
                if (!isCancel)
                    action();
            }, TaskCreationOptions.LongRunning);

            task.Start(TaskScheduler.Current);
        }
    }
}
