using System;
using System.Collections.Generic;
using System.Threading;
using Calabash.Protocol;
using Calabash.Protocol.Common;

namespace Calabash.Transport.Client
{
    /// <summary>
    /// A client's connection to the daemon. Handlers run in the order messages arrive, on the
    /// link's worker; a handler that throws is logged and the next one still runs. While open it
    /// sends HeartBeatReq every 20 s, well inside the 60 s after which the daemon drops a silent
    /// client.
    /// </summary>
    public class DaemonConnection<TReq, TResp>
        where TReq : IReqMessage
        where TResp : IRespMessage
    {
        private const int HeartbeatPeriod = 20000;
        private const int WelcomeTimeout = 5000;

        private readonly Link link;
        private readonly List<Action<Message>> handlers = new List<Action<Message>>();
        private event EventHandler onClosed;
        private Timer heartbeat;
        private readonly ManualResetEventSlim welcomed = new ManualResetEventSlim(false);

        internal DaemonConnection(Link link)
        {
            this.link = link;
            link.OnMessage = Dispatch;
            Add<WelcomeResp>(x => welcomed.Set());
            link.OnOpen += (sender, e) => heartbeat = new Timer(x => link.Write(new HeartBeatReq()), null, HeartbeatPeriod, HeartbeatPeriod);
            link.OnClose += (sender, e) =>
            {
                heartbeat?.Dispose();
                if (onClosed != null)
                {
                    onClosed(this, e);
                }
            };
        }

        /// <summary>
        /// Adds a handler for a response type.
        /// </summary>
        public void AddHandler<T>(Action<T> handler) where T : TResp
        {
            Add(handler);
        }

        /// <summary>
        /// Adds a handler for every received message that is a T.
        /// </summary>
        public void AddMessageHandler<T>(Action<T> handler) where T : Message
        {
            Add(handler);
        }

        /// <summary>
        /// Adds a handler for the close of the connection.
        /// </summary>
        public void AddClosedHandler(EventHandler handler)
        {
            onClosed += handler;
        }

        /// <summary>
        /// Opens the connection and waits for the daemon's WelcomeResp, since the daemon drops what
        /// a client sends before it has taken the client over; throws when the daemon can't be
        /// reached.
        /// </summary>
        public void Open()
        {
            welcomed.Reset();
            link.Open();
            welcomed.Wait(WelcomeTimeout);
        }

        public void Close()
        {
            link.Shut();
        }

        /// <summary>
        /// Sends a request; nothing is sent while the connection is closed.
        /// </summary>
        public void Send<T>(T request) where T : TReq
        {
            link.Write((Message)(object)request);
        }

        private void Add<T>(Action<T> handler)
        {
            lock (handlers)
            {
                handlers.Add(message => { if (message is T t) handler(t); });
            }
        }

        private void Dispatch(Message message)
        {
            Action<Message>[] current;
            lock (handlers)
            {
                current = handlers.ToArray();
            }
            foreach (Action<Message> handler in current)
            {
                try
                {
                    handler(message);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(message.GetType().Name + ": " + ex.Message);
                }
            }
        }
    }
}
