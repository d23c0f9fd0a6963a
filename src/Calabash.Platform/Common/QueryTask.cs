using System;
using System.Threading;
using Calabash.Platform.Protocol.ServerContract;

namespace Calabash.Platform.Common
{
    /// <summary>
    /// Repeats Action every Period milliseconds, the first time one Period after Run, until Stop.
    /// </summary>
    internal class QueryTask : IQueryTask
    {
        private static Log4 log4 = new Log4();
        private Timer timer = null;

        internal int Period { get; set; }

        internal Action Action { get; set; }

        /// <summary>
        /// Does nothing without an Action or a positive Period; a second Run restarts the timer.
        /// </summary>
        internal void Run()
        {
            Stop();
            if (Action == null || Period <= 0) return;
            var action = Action;
            timer = new Timer(x =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    log4.Debug("定时查询失败:" + e.Message);
                }
            }, null, Period, Period);
        }

        internal void Stop()
        {
            var t = timer;
            timer = null;
            if (t != null) t.Dispose();
        }

        int IQueryTask.Period
        {
            get { return Period; }
            set { Period = value; }
        }

        Action IQueryTask.Action
        {
            get { return Action; }
            set { Action = value; }
        }
    }
}
