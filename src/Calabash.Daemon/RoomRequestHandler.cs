/*
 * Runs one live room session per client, keyed by client Id in a concurrent dictionary.
 * ConnectRoom stops any earlier session, creates a protocol service, wires its events to sends
 * back to the client, starts a statistics timer and then starts the service. SetLinkAuth and
 * SendDanmu pass through to the client's current session. Danmu events update per-session counters
 * under a lock on the session, and Stop tears the session down when the client closes or connects
 * again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Calabash.Common;
using Calabash.Platform.Model;
using Calabash.Platform.ServiceContract;
using Calabash.Protocol.Daemon;
using Calabash.Transport.Interface;

namespace Calabash.Daemon
{
    /// <summary>
    /// One room session per client: its events go back to that client, and it stops when the
    /// client closes or connects another room.
    /// </summary>
    [Inject]
    class RoomRequestHandler : IEventHandler<RequestMessageEvent<ConnectRoomReq>>,
        IEventHandler<RequestMessageEvent<SetLinkAuthReq>>,
        IEventHandler<RequestMessageEvent<SendDanmuReq>>
    {
        /// <summary>
        /// 统计推送间隔（毫秒）
        /// </summary>
        private const int TotalPeriod = 5000;

        private readonly PlatformRequestHandler platforms;
        /// <summary>
        /// Maps a client Id to its current session; an entry lives from registration until Stop
        /// removes it.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, RoomSession> sessions = new ConcurrentDictionary<Guid, RoomSession>();

        public RoomRequestHandler(PlatformRequestHandler platforms)
        {
            this.platforms = platforms;
        }

        /// <summary>
        /// Per-session state; gifts, the counters and users are touched only under lock(session),
        /// because service events and the timer callback can run concurrently.
        /// </summary>
        class RoomSession
        {
            internal IProtocolService service;
            internal Timer timer;
            internal EventHandler closed;
            internal List<Gift> gifts = new List<Gift>();
            internal long chatMessageTotal;
            internal HashSet<string> users = new HashSet<string>();
            internal decimal giftScoreTotal;
        }

        void IEventHandler<RequestMessageEvent<ConnectRoomReq>>.Handler(RequestMessageEvent<ConnectRoomReq> message)
        {
            IClient client = message.Client;
            // Ends any earlier room for this client first, so a reconnect never leaves two
            // sessions sending to one client.
            Stop(client);
            IPlatformService platform = platforms.Find(message.Message.platformId);
            IProtocolService service = null;
            try
            {
                if (platform != null) service = platform.CreateProtocolService(message.Message.room);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            // An unknown platform, a null service and a creation that threw all end in the same
            // RoomOpenErrorResp.
            if (service == null)
            {
                client.Send(new RoomOpenErrorResp());
                return;
            }

            RoomSession session = new RoomSession { service = service };
            service.OnPrepared += (s, e) =>
            {
                lock (session) session.gifts = e.Gifts;
                client.Send(new RoomOpenResp { InitData = e });
            };
            service.OnStartError += (s, e) => client.Send(new RoomOpenErrorResp());
            service.OnReceiveDanmu += (s, e) =>
            {
                client.Send(new DanmuResp { danmu = e.Data });
                Count(session, e.Data);
            };
            service.OnPropertyChanged += (s, e) => client.Send(new PropertyValueChangeResp { items = e.Data });
            service.OnGiftChanged += (s, e) =>
            {
                lock (session) session.gifts = e.Data;
                client.Send(new GiftListChangedResp { items = e.Data });
            };
            service.OnAuth += (s, e) => client.Send(new UserLoginSuccessed());
            service.OnDanmuSendResult += (s, e) =>
            {
                foreach (var result in e.Data)
                {
                    client.Send(new SendDanmuResp { requestId = result.Key, result = result.Value });
                }
            };
            service.NoticeService.OnReport += (s, e) => client.Send(new ReportResp { report = e.Data });
            service.NoticeService.OnDebug += (s, e) => client.Send(new DebugResp { debug = e.Data });
            // Pushes the totals every TotalPeriod ms, the first time one period after connect; the
            // values are cumulative since connect, not per interval.
            session.timer = new Timer(x =>
            {
                lock (session)
                {
                    client.Send(new DanmuTotalResp { chatMessageTotal = session.chatMessageTotal, userTotal = session.users.Count, giftScoreTotal = session.giftScoreTotal });
                }
            }, null, TotalPeriod, TotalPeriod);
            session.closed = (s, e) => Stop(client);
            client.OnClosed += session.closed;
            // Stored before Start, so SetLinkAuth and SendDanmu requests find the session even
            // while it is still connecting.
            sessions[client.Id] = session;
            service.Start(new Dictionary<string, string>());
        }

        void IEventHandler<RequestMessageEvent<SetLinkAuthReq>>.Handler(RequestMessageEvent<SetLinkAuthReq> message)
        {
            RoomSession session;
            // Without a session for this client the request is dropped and no reply is sent.
            if (sessions.TryGetValue(message.Client.Id, out session))
            {
                session.service.SetLinkAuth(message.Message.cookies);
            }
        }

        void IEventHandler<RequestMessageEvent<SendDanmuReq>>.Handler(RequestMessageEvent<SendDanmuReq> message)
        {
            RoomSession session;
            if (sessions.TryGetValue(message.Client.Id, out session))
            {
                session.service.SendDanmu(message.Message.text, message.Message.requestId, message.Message.weight);
            }
        }

        /// <summary>
        /// 统计：聊天条数、发言用户数、礼物价值（按礼物表中的首个价格）
        /// </summary>
        private static void Count(RoomSession session, Danmu danmu)
        {
            lock (session)
            {
                // One danmu can count in several ways: a UserDanmu with a sender adds the sender's
                // Id to the distinct-user set, and a chat adds one message.
                UserDanmu userDanmu = danmu as UserDanmu;
                if (userDanmu != null && userDanmu.FromUser != null) session.users.Add(userDanmu.FromUser.Id);
                if (danmu is ChatMessage) session.chatMessageTotal++;
                SendGiftMessage gift = danmu as SendGiftMessage;
                if (gift == null) return;
                // Value is the gift's first price times its count from the current gift list; for
                // example, Prices[0].Value 0.1 with Count 5 adds 0.5. A gift missing from the
                // list, or one with no prices, adds nothing.
                Gift item = session.gifts.FirstOrDefault(p => p.Id == gift.GiftId);
                if (item != null && item.Prices.Any()) session.giftScoreTotal += item.Prices[0].Value * gift.Count;
            }
        }

        private void Stop(IClient client)
        {
            RoomSession session;
            // TryRemove lets Stop run twice safely: the close event and a reconnect can both call
            // it, and only the call that removes the session tears it down.
            if (!sessions.TryRemove(client.Id, out session)) return;
            client.OnClosed -= session.closed;
            session.timer.Dispose();
            // 停止会等待链路关闭，放到后台，不阻塞客户端的消息线程
            Task.Run(() => session.service.Stop(true));
        }
    }
}
