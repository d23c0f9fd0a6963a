/*
 * Accepts log entries and debug strings through IReportService, buffers each kind in its own
 * BlockingCollection, and raises them to subscribers of the OnReport and OnDebug events. The
 * constructor starts both consumers at once, so an entry taken while its event has no subscriber
 * is dropped. Both consumers share one CancellationTokenSource that only Dispose cancels; after
 * Dispose, Report and WriteLog discard their input. Each queue has a single consumer, so order is
 * kept within a queue but not between reports and debug logs.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Calabash.Platform.Model;
using Calabash.Platform.Model.Common;
using ProtocolContract = Calabash.Platform.Protocol.ServerContract;
using Calabash.Platform.Protocol.ServerContract;
using System.Diagnostics;
using System.Threading;
using Calabash.Platform.ServiceContract;

namespace Calabash.Platform.Common
{
    /// <summary>
    /// Queues reports and debug logs and raises them on two background consumer tasks, so callers
    /// of Report and WriteLog never block on subscribers.
    /// </summary>
    internal class InformationNoticeService : IInformationNoticeService, IReportService, IDisposable
    {
        private readonly Log4 log4;
        internal InformationNoticeService(Log4 log4)
        {
            this.log4 = log4;
            // Loops until cancelled; Take throws on cancellation or after the collection is
            // disposed, and the catch turns that into the exit.
            reportTask = Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    Log log = null;
                    // Checking the token before each Take lets a cancelled loop exit without
                    // waiting on another Take call.
                    if (this.cancellationTokenSource.IsCancellationRequested)
                    {
                        break;
                    }
                    try
                    {
                        log = this.reports.Take(this.cancellationTokenSource.Token);
                    }
                    catch
                    {
                        break;
                    }
                    // An exception from a subscriber is logged, and the next report still goes out.
                    try
                    {
                        if (this.onReport != null) this.onReport.Invoke(this, new Model.EventArgs<Log>()
                        {
                            Data = log
                        });
                    }
                    catch (Exception e)
                    {
                        this.log4.Debug(e);
                    }
                }
                this.log4.Debug("InformationNoticeService Report Exit");
            });
            // The debug-log consumer follows the same rules as the report consumer: it exits on
            // cancellation or disposal, and logs subscriber exceptions through log4 without
            // stopping.
            this.logTask = Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    if (this.cancellationTokenSource.IsCancellationRequested)
                    {
                        break;
                    }
                    string data = string.Empty;
                    try
                    {
                        data = this.logs.Take(this.cancellationTokenSource.Token);
                    }
                    catch
                    {
                        break;
                    }
                    try
                    {
                        if (this.onLog != null) this.onLog.Invoke(this, new Model.EventArgs<string>()
                        {
                            Data = data
                        });
                    }
                    catch (Exception e)
                    {
                        this.log4.Debug(e);
                    }
                }
                this.log4.Debug("InformationNoticeService Log Exit");
            });
        }

        /// <summary>
        /// Read by both consumer loops and cancelled only in Dispose.
        /// </summary>
        CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        readonly Task reportTask;
        readonly Task logTask;
        /// <summary>
        /// No capacity is passed, so the collections are unbounded and Add never blocks; the
        /// default backing queue hands items out in the order they were added.
        /// </summary>
        BlockingCollection<Log> reports = new BlockingCollection<Log>();
        BlockingCollection<string> logs = new BlockingCollection<string>();

        void IReportService.Report(Log msg)
        {
            try
            {
                // Add throws once the collection is disposed; the catch keeps late reports after
                // Dispose from reaching the caller.
                this.reports.Add(msg);
            }
            catch { }
        }

        /// <summary>
        /// Strings written here surface through the OnDebug event, and are dropped after Dispose
        /// just as reports are.
        /// </summary>
        void IReportService.WriteLog(string msg)
        {
            try
            {
                this.logs.Add(msg);
            }
            catch { }
        }

        /// <summary>
        /// The interface events forward to these private fields, so only this class raises them;
        /// OnDebug is backed by onLog.
        /// </summary>
        event EventHandler<EventArgs<Log>> onReport;
        event EventHandler<EventArgs<string>> onLog;
        event EventHandler<EventArgs<Log>> IInformationNoticeService.OnReport
        {
            add { this.onReport += value; }
            remove { this.onReport -= value; }
        }
        event EventHandler<EventArgs<string>> IInformationNoticeService.OnDebug
        {
            add { this.onLog += value; }
            remove { this.onLog -= value; }
        }

        public void Dispose()
        {
            // Times the whole shutdown, most of which is waiting for the two consumers to finish
            // their current item.
            Stopwatch totalTimeWatch = new Stopwatch();
            totalTimeWatch.Start();
            log4.Debug("InformationNoticeService Dispose");
            // Cancel first so the blocked Take calls wake, then wait for both consumers before
            // detaching handlers.
            this.cancellationTokenSource.Cancel();
            this.reports.Dispose();
            this.logs.Dispose();
            this.reportTask.Wait();
            this.logTask.Wait();
            // The invocation list is copied before the loop because each removal reassigns the
            // event; once all are removed the event is null and this service holds no subscriber
            // references.
            if (onReport != null)
            {
                var ds = onReport.GetInvocationList().ToList();
                foreach (var d in ds)
                {
                    onReport -= (EventHandler<EventArgs<Log>>)d;
                }
            }
            if (onLog != null)
            {
                var ds = onLog.GetInvocationList().ToList();
                foreach (var d in ds)
                {
                    onLog -= (EventHandler<EventArgs<string>>)d;
                }
            }
            totalTimeWatch.Stop();
            log4.Debug("InformationNoticeService Dispose:" + totalTimeWatch.Elapsed.TotalSeconds);
        }
    }
}
