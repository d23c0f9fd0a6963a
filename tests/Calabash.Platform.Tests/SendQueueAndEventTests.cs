/*
 * Tests the sequential danmu send queue and the event and report services it relies on. The queue
 * tests see sends and results only through SendDanmuMessage and SendDanmuResultMessage events on
 * the context's EventMessageService. The other tests check three things: a throwing report
 * subscriber does not stop later reports, listeners can be added and removed while messages are
 * being dispatched, and dispatch matches the exact message type only.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Calabash.Platform.Common;
using Calabash.Platform.Model;
using Calabash.Platform.Model.Common;
using Calabash.Platform.Protocol.ServerContract;
using Calabash.Platform.ServiceContract;
using Xunit;

namespace Calabash.Platform.Tests
{
    public class SendQueueAndEventTests
    {
        /// <summary>
        /// Dates the item "old" 61 s back as it is queued.
        /// </summary>
        class AgedQueue : DanmuSendService_Sequence
        {
            internal AgedQueue(ProtocolContext context) : base(context) { }

            protected override void Enqueue(QueueItem item)
            {
                // Only the item with content "old" is back-dated, by 61 s, which puts it just past
                // the one-minute age the test name gives.
                if (item.content == "old") item.time = DateTime.Now.AddSeconds(-61);
                base.Enqueue(item);
            }
        }

        [Fact]
        public void QueueServesHighestWeightFirstAndDiscardsItemsOlderThanAMinute()
        {
            var context = new ProtocolContext(false) { eventMessageService = new EventMessageService(), descriptor = new PlatformDescriptor { SendDanmuInterval = 1 } };
            // A protocol link is set so dequeued items have somewhere to go. The next test leaves
            // it out on purpose.
            context.protocolLink = new ProtocolLink(LinkFactory.Instance, context, null);
            var sent = new BlockingCollection<string>();
            var results = new ConcurrentQueue<string>();
            context.eventMessageService.OnMessage<SendDanmuMessage>(m => sent.Add(m.Message));
            context.eventMessageService.OnMessage<SendDanmuResultMessage>(m => results.Enqueue(m.requestId + " " + m.result));
            IDanmuSendService queue = new AgedQueue(context);
            queue.Start();

            // The first item is taken at once, before the other three are queued.
            queue.SendDanmu("first", "1", 0);
            Assert.True(sent.TryTake(out var first, 5000));
            // The next three are queued while the first is still being handled. By weight, old (9)
            // is served first but discarded for its age, then high (5), then low (1).
            queue.SendDanmu("low", "2", 1);
            queue.SendDanmu("old", "3", 9);
            queue.SendDanmu("high", "4", 5);
            Assert.True(sent.TryTake(out var second, 5000));
            Assert.True(sent.TryTake(out var third, 5000));
            queue.Stop();

            Assert.Equal(new[] { "first", "high", "low" }, new[] { first, second, third });
            // Results follow handling order. The discarded item is reported when its turn comes,
            // ahead of the two later sends.
            Assert.Equal(new[] { "1 Successed", "3 Discarded", "4 Successed", "2 Successed" }, results);
        }

        [Fact]
        public void ItemDequeuedBeforeThereIsALinkIsReportedDiscarded()
        {
            var context = new ProtocolContext(false) { eventMessageService = new EventMessageService(), descriptor = new PlatformDescriptor { SendDanmuInterval = 1 } };
            var results = new BlockingCollection<string>();
            context.eventMessageService.OnMessage<SendDanmuResultMessage>(m => results.Add(m.requestId + " " + m.result));
            // This context has no protocol link, so the dequeued item cannot be sent.
            IDanmuSendService queue = new DanmuSendService_Sequence(context);
            queue.Start();

            queue.SendDanmu("text", "1", 0);
            Assert.True(results.TryTake(out var result, 5000));
            queue.Stop();
            Assert.Equal("1 Discarded", result);
        }

        [Fact]
        public void ReportsGoOnAfterASubscriberThrows()
        {
            var notices = new InformationNoticeService(new Log4());
            var got = new BlockingCollection<string>();
            ((IInformationNoticeService)notices).OnReport += (s, e) => got.Add(e.Data.Content == "first" ? throw new Exception("subscriber") : e.Data.Content);
            ((IReportService)notices).Report(new Log { Content = "first" });
            ((IReportService)notices).Report(new Log { Content = "second" });

            // The handler throws on the first report. The second report must still arrive, and it
            // must be the first item taken.
            Assert.True(got.TryTake(out var item, 5000));
            Assert.Equal("second", item);
            notices.Dispose();
        }

        [Fact]
        public void EventServiceTakesListenersWhileItDispatchesOnAnotherThread()
        {
            IEventMessageService service = new EventMessageService();
            service.OnMessage<DanmuReceivedMessage>(m => { });
            var dispatch = Task.Run(() =>
            {
                // 20000 dispatches on another thread race against 20000 adds and removals below.
                // The test passes if neither loop throws.
                for (int i = 0; i < 20000; i++) service.SendMessage(new DanmuReceivedMessage());
            });
            for (int i = 0; i < 20000; i++) service.RemoveHandler(service.OnMessage<DanmuReceivedMessage>(m => { }));
            dispatch.Wait();
        }

        [Fact]
        public void EventServiceDispatchesOnTheExactTypeOnly()
        {
            IEventMessageService service = new EventMessageService();
            var got = new List<string>();
            // A handler registered for a base type of DanmuReceivedMessage must not be called.
            service.OnMessage<EventMessage<Danmu>>(m => got.Add("base"));
            service.OnMessage<DanmuReceivedMessage>(m => got.Add("exact"));

            service.SendMessage(new DanmuReceivedMessage());

            Assert.Equal(new[] { "exact" }, got);
        }
    }
}
