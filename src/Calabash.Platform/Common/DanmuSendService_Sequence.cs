/*
 * Keeps queued send items in one first-in-first-out queue per weight and hands them out highest
 * weight first. Enqueue files each item under its weight. Dequeue purges expired items from the
 * head of every non-empty queue and returns the first live one it finds. ClearQueue drops every
 * queue at once.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Calabash.Platform.Protocol.ServerContract;

namespace Calabash.Platform.Common
{
    internal class DanmuSendService_Sequence : BaseDanmuSendService
    {
        /// <summary>
        /// Keyed by item weight; a queue is made the first time a weight is seen and stays, even
        /// empty, until ClearQueue.
        /// </summary>
        private ConcurrentDictionary<int, ConcurrentQueue<QueueItem>> queueMap = new ConcurrentDictionary<int, ConcurrentQueue<QueueItem>>();

        internal DanmuSendService_Sequence(IProtocolContext context) : base(context) { }

        protected override void Enqueue(QueueItem item)
        {
            var queue = queueMap.GetOrAdd(item.weight, key => new ConcurrentQueue<QueueItem>());
            queue.Enqueue(item);
        }

        protected override void ClearQueue()
        {
            queueMap.Clear();
        }

        protected override QueueItem Dequeue()
        {
            var cur = DateTime.Now;
            QueueItem result = null;
            QueueItem temp = null;
            // Queues are visited from highest weight down. For example, with weights 5 and 1, the
            // expired head items of queue 5 are discarded and reported, and its first live item
            // becomes the result. Queue 1 is then still purged of its expired head items, but
            // nothing is taken from it. TryPeek leaves temp null on an empty queue, which ends the
            // purge loop.
            foreach (var item in queueMap.Where(p => p.Value.Any()).OrderByDescending(p => p.Key).ToList())
            {
                var queue = item.Value;
                queue.TryPeek(out temp);
                while (temp != null && timeout(temp, cur))
                {
                    queue.TryDequeue(out temp);
                    ReportDiscarded(temp.requestId);
                    queue.TryPeek(out temp);
                }

                if (result == null && temp != null)
                {
                    queue.TryDequeue(out result);
                }
            }
            return result;
        }
    }
}
