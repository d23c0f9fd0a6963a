/*
 * Tracks connected clients, forwards their requests onto the event bus and drops clients that go
 * quiet. Accept registers a client, subscribes to its messages and sends a welcome; each request
 * is wrapped in a RequestMessageEvent of its own type and published. Heartbeat requests come back
 * to this class, which refreshes the client's timestamp and answers, while a timer closes any
 * client whose last heartbeat or accept was more than 60 seconds ago.
 */
using Calabash.Common;
using Calabash.Protocol;
using Calabash.Protocol.Common;
using Calabash.Transport.Interface;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace Calabash.Transport.Service.Common
{
    [Inject]
    internal class ClientManager : IClientManager, IEventHandler<RequestMessageEvent<HeartBeatReq>>
    {
        private IEventBus bus;
        private Timer timer;
        private Type clientMessageType = typeof(RequestMessageEvent<>);
        private ConcurrentDictionary<Type, Type> typeMap = new ConcurrentDictionary<Type, Type>();
        private ConcurrentDictionary<Guid, IClient> clients = new ConcurrentDictionary<Guid, IClient>();
        private ConcurrentDictionary<Guid, DateTime> clientLastRequestTime = new ConcurrentDictionary<Guid, DateTime>();

        public ClientManager(IEventBus bus)
        {
            this.bus = bus;
            // The timer fires at once and then every 30 seconds, so a silent client is closed
            // between 60 and 90 seconds after its last heartbeat.
            timer = new Timer(x => 
            {
                clientLastRequestTime.Where(p => (DateTime.Now - p.Value).TotalSeconds > 60).ToList().ForEach(p =>
                {
                    IClient client = null;
                    clients.TryGetValue(p.Key, out client);
                    if (client != null) client.Close();
                });
            }, null, 0, 30000);
        }

        public void Accept(IClient client)
        {
            if (client == null) return;
            client.OnClosed += Client_OnClosed;
            // A repeated Accept of the same Id adds another close hook but sends no second welcome
            // and keeps the first timestamp.
            if (clients.TryAdd(client.Id, client))
            {
                client.OnMessage += OnClientMessage;
                client.Send(new WelcomeResp());
            }
            clientLastRequestTime.TryAdd(client.Id, DateTime.Now);
        }

        private void OnClientMessage(IClient client, ReqMessage request)
        {
            if (client == null || request == null) return;
            // For a HeartBeatReq this builds RequestMessageEvent<HeartBeatReq>, cached per request
            // type and constructed from the client and the request.
            Type requestMessageType = typeMap.GetOrAdd(request.GetType(), key => clientMessageType.MakeGenericType(key));
            IEvent message = Activator.CreateInstance(requestMessageType, client, request) as IEvent;
            bus.Publish(message);
        }

        void Client_OnClosed(object sender, EventArgs e)
        {
            IClient client = sender as IClient;
            IClient temp;
            // Both entries are removed so the timer no longer sees this client.
            clients.TryRemove(client.Id, out temp);
            DateTime lastRequestTime;
            clientLastRequestTime.TryRemove(client.Id, out lastRequestTime);
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine(string.Format("客户端{0}已断开连接，当前客户端连接数：{1}", client.Id, clients.Count));
        }

        void IEventHandler<RequestMessageEvent<HeartBeatReq>>.Handler(RequestMessageEvent<HeartBeatReq> message)
        {
            Guid clientId = message.Client.Id;
            clientLastRequestTime.AddOrUpdate(clientId, key => DateTime.Now, (key, value) => DateTime.Now);
            message.Client.Send(new HeartBeatResp());
        }
    }
}
