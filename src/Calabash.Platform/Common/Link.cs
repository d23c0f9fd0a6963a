/*
 * Base class for a network link: it turns a subclass's connect, close and send operations into
 * INetLink behavior, with events, a received-message loop and an optional periodic heartbeat. The
 * constructor starts two long-running loops. One takes received items from the messages collection
 * and raises OnData; the other waits on an event and sends one heartbeat per signal. A timer task,
 * started once the protocol reports it is prepared, signals that event at a fixed interval.
 * Closing or an error runs Clean, which cancels the shared token source, stops the loops and drops
 * all event subscribers.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Calabash.Platform.Model;
using Calabash.Platform.Protocol.ServerContract;

namespace Calabash.Platform.Common
{
    internal abstract class Link : INetLink
    {
        protected readonly Log4 log4;
        protected string name;
        protected IProtocolContext protocolContext;
        protected ICryptoTransform cryptoTransform;
        internal IReportService reportService;
        private Task linkHeartbeatTask;
        private Task linkHeartTimerTask;

        internal Link(string name, ServerEndpoint endpoint, ProtocolContext protocolContext, Log4 log4, INetLinkHeartbeat linkHeartbeat = null)
        {
            this.cancellationTokenSource = new CancellationTokenSource();
            this.messages = new BlockingCollection<INetLinkData>();
            this.HeartbeatEvent = new AutoResetEvent(false);
            this.heartbeatTimer = null;
            // These checks run before any loop is started, so a rejected construction leaves no
            // background task behind; each throws a plain Exception.
            if (string.IsNullOrEmpty(name) || endpoint == null) throw new Exception("缺少必要的参数");
            if (protocolContext == null) throw new Exception("缺少必要的参数");
            this.log4 = log4;
            this.name = name;
            this.endpoint = endpoint;
            this.protocolContext = protocolContext;
            this.linkHeartbeat = linkHeartbeat;
            this.reportService = protocolContext.reportService;
            // This loop blocks on HeartbeatEvent from the start, so no heartbeat is sent until
            // something signals it.
            linkHeartbeatTask = Task.Factory.StartNew(this.HeartbeatHandler, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Current);
            if (this.linkHeartbeat != null)
            {
                // The heartbeat timer starts once, when the first ProtocolPreparedMessage arrives;
                // a later one leaves the running timer task alone.
                heartbeatHanlderId = this.protocolContext.EventMessageService.OnMessage<ProtocolPreparedMessage>(e =>
                {
                    {
                        if (this.linkHeartbeat == null || this.linkHeartbeat.OnHeart == null || linkHeartTimerTask != null) return;
                        linkHeartTimerTask = Task.Factory.StartNew(() =>
                        {
                            // After a one-second delay, each pass signals one heartbeat and then
                            // sleeps HeartbeatTimer times 950 ms, checking for cancellation before
                            // each sleep. With HeartbeatTimer set to 10, a heartbeat goes out
                            // about every 9.5 s, and after cancellation the task ends within about
                            // one sleep.
                            Thread.Sleep(1000);
                            while (!this.cancellationTokenSource.IsCancellationRequested)
                            {
                                this.HeartbeatEvent.Set();
                                for (int i = 0; i < this.linkHeartbeat.HeartbeatTimer; i++)
                                {
                                    if (this.cancellationTokenSource.IsCancellationRequested)
                                    {
                                        break;
                                    }
                                    Thread.Sleep(950);
                                }
                            }
                        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                    }
                });
            }
            Task.Factory.StartNew(MessageHandler, cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Current);
        }

        protected CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Items added here are drained in order by the message loop, which raises OnData for each
        /// one on that loop's thread.
        /// </summary>
        protected BlockingCollection<INetLinkData> messages;
        protected ServerEndpoint endpoint;
        protected INetLinkHeartbeat linkHeartbeat { get; set; }
        /// <summary>
        /// Auto-reset, so each Set releases the heartbeat loop for one pass; several Sets before it
        /// wakes collapse into a single heartbeat.
        /// </summary>
        AutoResetEvent HeartbeatEvent;
        Timer heartbeatTimer = null;
        Guid? heartbeatHanlderId = null;

        protected abstract void Connect();
        protected abstract void Close(string reson);
        protected abstract void Send(INetLinkData data);
        event EventHandler onOpen;
        event EventHandler<EventArgs<string>> onClosed;
        event EventHandler<EventArgs<Exception>> onError;
        event EventHandler<EventArgs<INetLinkData>> onData;

        protected void FireOnOpen(System.EventArgs args)
        {
            if (onOpen != null) onOpen(this, args);
        }

        /// <summary>
        /// Subscribers are notified before Clean, which removes them afterwards; for errors Clean
        /// runs first, so the subscribers are taken before it.
        /// </summary>
        protected void FireOnClose(EventArgs<string> args)
        {
            if (onClosed != null) onClosed(this, args);
            Clean();
        }

        protected void FireOnError(EventArgs<Exception> args)
        {
            var handler = onError;
            Clean();
            if (handler != null) handler(this, args);
        }

        /// <summary>
        /// Called only from the message loop, so data subscribers run one at a time on that thread.
        /// </summary>
        private void FireOnData(EventArgs<INetLinkData> args)
        {
            if (onData != null) onData(this, args);
        }

        /// <summary>
        /// Only stores the transform for derived links; this class does not use it.
        /// </summary>
        private void SetCryptoTransform(ICryptoTransform cryptoTransform)
        {
            this.cryptoTransform = cryptoTransform;
        }

        private void MessageHandler()
        {
            // The token is taken once, since Clean disposes its source; Take with it throws
            // OperationCanceledException on cancel, which ends the loop; other exceptions from
            // subscribers are logged and the loop continues.
            CancellationToken token = this.cancellationTokenSource.Token;
            while (true)
            {
                try
                {
                    INetLinkData message = messages.Take(token);
                    this.FireOnData(new EventArgs<INetLinkData>()
                    {
                        Data = message
                    });
                }
                catch (Exception e)
                {
                    if (e is OperationCanceledException)
                    {
                        return;
                    }
                    reportService.WriteLog(e.Message);
                    reportService.WriteLog(e.StackTrace);
                }
            }
        }

        private void HeartbeatHandler()
        {
            while (true)
            {
                // Cancellation is checked right after waking, which is how the Set in Clean ends
                // this loop instead of sending one more heartbeat.
                this.HeartbeatEvent.WaitOne();
                if (cancellationTokenSource.IsCancellationRequested) return;
                try
                {
                    if (!cancellationTokenSource.IsCancellationRequested && this.linkHeartbeat != null && linkHeartbeat.OnHeart != null)
                    {
                        linkHeartbeat.OnHeart(this, this.protocolContext);
                    }
                }
                catch (Exception e)
                {
                    reportService.WriteLog("心跳包发送失败:" + e.Message);
                    log4.Debug("心跳包发送失败:" + e.Message);
                }

            }
        }

        /// <summary>
        /// The order matters. Cancelling and then setting HeartbeatEvent lets the heartbeat loop
        /// wake and return, so the waits on both tasks can finish. Only then are the event and the
        /// token source disposed, once no loop is still using them. The ProtocolPreparedMessage
        /// subscription is removed so later prepared messages no longer reach this link, and every
        /// subscriber of the four events is unsubscribed. Any exception here is swallowed, and the
        /// steps after it are skipped.
        /// </summary>
        private void Clean()
        {
            try
            {
                if (heartbeatTimer != null) heartbeatTimer.Dispose();
                cancellationTokenSource.Cancel();
                HeartbeatEvent.Set();
                linkHeartbeatTask.Wait();
                if (linkHeartTimerTask != null) linkHeartTimerTask.Wait();
                if (heartbeatHanlderId.HasValue) protocolContext.EventMessageService.RemoveHandler(heartbeatHanlderId.Value);
                HeartbeatEvent.Dispose();
                cancellationTokenSource.Dispose();
                if (onOpen != null)
                {
                    var ds = onOpen.GetInvocationList().ToList();
                    foreach (var d in ds)
                    {
                        onOpen -= (EventHandler)d;
                    }
                }

                if (onClosed != null)
                {
                    var ds = onClosed.GetInvocationList().ToList();
                    foreach (var d in ds)
                    {
                        onClosed -= (EventHandler<EventArgs<string>>)d;
                    }
                }

                if (onError != null)
                {
                    var ds = onError.GetInvocationList().ToList();
                    foreach (var d in ds)
                    {
                        onError -= (EventHandler<EventArgs<Exception>>)d;
                    }
                }

                if (onData != null)
                {
                    var ds = onData.GetInvocationList().ToList();
                    foreach (var d in ds)
                    {
                        onData -= (EventHandler<EventArgs<INetLinkData>>)d;
                    }
                }
            }
            catch
            {
            }
        }

        string INetLink.Name
        {
            get { return this.name; }
        }
        /// <summary>
        /// Connect and Close run the derived implementation on a thread-pool task and return that
        /// task, so their exceptions surface only through the task; Send runs synchronously on the
        /// caller's thread.
        /// </summary>
        Task INetLink.Connect()
        {
            return Task.Factory.StartNew(this.Connect);
        }

        Task INetLink.Close(string reson)
        {
            return Task.Factory.StartNew(() => this.Close(reson));
        }

        void INetLink.Send(INetLinkData data)
        {
            this.Send(data);
        }
        void INetLink.SetCryptoTransform(ICryptoTransform cryptoTransform)
        {
            this.SetCryptoTransform(cryptoTransform);
        }

        /// <summary>
        /// The interface events map onto the private fields that the Fire methods raise and Clean
        /// empties.
        /// </summary>
        event EventHandler INetLink.OnOpen
        {
            add { this.onOpen += value; }
            remove { this.onOpen -= value; }
        }

        event EventHandler<EventArgs<string>> INetLink.OnClosed
        {
            add { this.onClosed += value; }
            remove { this.onClosed -= value; }
        }

        event EventHandler<EventArgs<Exception>> INetLink.OnError
        {
            add { this.onError += value; }
            remove { this.onError -= value; }
        }

        event EventHandler<EventArgs<INetLinkData>> INetLink.OnData
        {
            add { this.onData += value; }
            remove { this.onData -= value; }
        }
    }
}
