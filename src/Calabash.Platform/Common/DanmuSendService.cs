/*
 * Sends queued chat messages over the protocol link one at a time, spacing successful sends by the
 * platform's send interval and reporting each request's outcome as a SendDanmuResultMessage.
 * BaseDanmuSendService owns a worker loop, woken by a one-shot timer through an AutoResetEvent;
 * subclasses supply the queue. DanmuSendService_Random keeps one bag per weight and serves heavier
 * weights first. Start must run before SendDanmu, which ignores messages while stopped; Stop ends
 * the loop and empties the queue.
 */
using Calabash.Platform.ServiceContract;
using Calabash.Platform.Model;
using Calabash.Platform.Protocol.ServerContract;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace Calabash.Platform.Common
{
    abstract class BaseDanmuSendService : IDanmuSendService
    {
        private CancellationTokenSource cancellationTokenSource;
        private readonly IProtocolContext context;
        private int interval;

        protected abstract void ClearQueue();

        protected abstract QueueItem Dequeue();

        protected abstract void Enqueue(QueueItem item);

        /// <summary>
        /// Items older than 60 seconds when a dequeue runs count as expired; a subclass may replace
        /// this rule.
        /// </summary>
        protected Func<QueueItem,DateTime,bool> timeout =  (QueueItem x, DateTime dt) => (dt - x.time).TotalSeconds > 60;

        internal BaseDanmuSendService(IProtocolContext context)
        {
            this.context = context;
            // Milliseconds to wait after a successful send: a SendDanmuInterval of 3 gives 3000.
            this.interval = context.Descriptor.SendDanmuInterval * 1000;
            this.timeEvent.Reset();
        }
        
        private bool running = false;
        
        
        private Task task = null;
        private System.Threading.Timer timer = null;
        internal void Start()
        {
            if (running)
            {
                return;
            }

            // Due at 0 with no period, so the first pass runs at once; after that, each pass
            // re-arms the timer itself.
            timer = new Timer((x) =>
            {
                timeEvent.Set();
            }, null, 0, System.Threading.Timeout.Infinite);

            cancellationTokenSource = new CancellationTokenSource();

            task = Task.Factory.StartNew(() => 
            {
                while (!cancellationTokenSource.IsCancellationRequested)
                {
                    timeEvent.WaitOne();
                    if (cancellationTokenSource.IsCancellationRequested)
                    {
                        return;
                    }

                    // Parks the timer while the item is handled, so a tick can't set the event
                    // again mid-pass.
                    timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

                    // Wait before the next pass when nothing was sent; it is replaced by interval
                    // only after a successful send.
                    var offset = 500;
                    QueueItem item = null;
                    try
                    {
                        item = Dequeue();                        
                        if (item != null)
                        {
                            if(string.IsNullOrEmpty(item.content))
                            {
                                ReportDiscarded(item.requestId);
                            }
                            else if(context.ProtocolLink != null)
                            {
                                lastContent = item.content;
                                context.ProtocolLink.Send(item.content, item.requestId);
                                ReportSuccessed(item.requestId);
                                offset = interval;
                            }
                            else
                            {
                                ReportDiscarded(item.requestId);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        // A send that failed is reported as discarded, so the requester hears of it.
                        if (item != null) ReportDiscarded(item.requestId);
                    }
                    // Re-arms the one-shot timer, whose callback sets timeEvent and wakes the next
                    // pass.
                    timer.Change(offset, System.Threading.Timeout.Infinite);
                }
            });
            running = true;
        }

        /// <summary>
        /// Cancel comes before Set, so a loop blocked in WaitOne wakes, sees the cancellation and
        /// exits. The timer is disposed only after the task has finished, so the loop never calls
        /// Change on a disposed timer.
        /// </summary>
        internal void Stop()
        {
            cancellationTokenSource.Cancel();
            timeEvent.Set();
            if (task != null)
            {
                task.Wait();
                task = null;
            }
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
            running = false;
            ClearQueue();
        }

        protected void ReportDiscarded(string requestId)
        {
            this.context.EventMessageService.SendMessage(new SendDanmuResultMessage() { requestId = requestId, result = DanmuSendResult.Discarded });
        }

        protected void ReportSuccessed(string requestId)
        {
            this.context.EventMessageService.SendMessage(new SendDanmuResultMessage() { requestId = requestId, result = DanmuSendResult.Successed });
        }

        private AutoResetEvent timeEvent = new AutoResetEvent(false);
        private string lastContent = string.Empty;
        internal class QueueItem
        {
            internal DateTime time;
            internal string content;
            internal string requestId;
            internal int weight;
        }

        internal void SendDanmu(string content,string requestId,int weight)
        {
            if (!running)
            {
                return;
            }

            var item = new QueueItem() { time = DateTime.Now, requestId = requestId, content = content, weight = weight };
            this.Enqueue(item);
        }



        void IDanmuSendService.Start()
        {
            this.Start();
        }

        void IDanmuSendService.Stop()
        {
            this.Stop();
        }

        void IDanmuSendService.SendDanmu(string content, string requestId, int weight)
        {
            this.SendDanmu(content,requestId,weight);
        }





    }

    class DanmuSendService_Random : BaseDanmuSendService
    {
        internal DanmuSendService_Random(IProtocolContext context):base(context)
        {
        }

        /// <summary>
        /// One bag per distinct weight, created on first use and removed only by ClearQueue.
        /// </summary>
        private ConcurrentDictionary<int, ConcurrentBag<QueueItem>> queueMap = new ConcurrentDictionary<int, ConcurrentBag<QueueItem>>();
        
        protected override void Enqueue(QueueItem item)
        {
            var queue = queueMap.GetOrAdd(item.weight,(int key) => new ConcurrentBag<QueueItem>());
            queue.Add(item);
        }

        protected override void ClearQueue()
        {
            this.queueMap.Clear();
        }

        /// <summary>
        /// Visits non-empty bags from the highest weight down. In each bag, expired items at the
        /// peek position are taken and reported discarded until a fresh one shows; the first fresh
        /// item found becomes the result, and later bags are still swept. ConcurrentBag keeps no
        /// order, so items don't leave first-in first-out. With bags for weights 5 and 1, a fresh
        /// weight-5 item is returned before any weight-1 item; null means nothing fresh was left.
        /// </summary>
        protected override QueueItem Dequeue()
        {
            var now = DateTime.Now;
            
            


            QueueItem result = null;

            QueueItem lastItem = null;


            foreach (var item in (from p in queueMap where p.Value.Any() orderby p.Key descending select p).ToList())
            {
                var queue = item.Value;
                queue.TryPeek(out lastItem);
                while (( lastItem !=null) && timeout(lastItem,now))
                {
                    queue.TryTake(out lastItem);
                    ReportDiscarded(lastItem.requestId);
                    queue.TryPeek(out lastItem);
                }

                if (result == null && lastItem != null)
                {
                    queue.TryTake(out result);
                }
  
            }
            return result;
 
        }
    }
}
