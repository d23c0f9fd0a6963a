/*
 * Process-wide factory for TCP and WebSocket links, created lazily as a single instance that
 * shares one Log4 with every link it makes. Both create methods take the protocol context through
 * its interface but need the concrete ProtocolContext that the Link constructor requires. Any
 * other implementation, or null, gives null instead of a link. The INetLinkFactory members forward
 * to the internal methods.
 */
using Calabash.Platform.Model;
using Calabash.Platform.Protocol.ServerContract;

namespace Calabash.Platform.Common
{
    internal class LinkFactory : INetLinkFactory
    {
        private readonly Log4 log4;
        private static object lockThis = new object();
        private static LinkFactory _instance = null;
        internal static LinkFactory Instance
        {
            get
            {
                // Double-checked: the outer test skips the lock once the instance exists, and the
                // inner test stops two threads that both saw null from each creating a factory.
                if (_instance == null)
                {
                    lock (lockThis)
                    {
                        if (_instance == null)
                        {
                            _instance = new LinkFactory();
                        }
                    }
                }
                return _instance;
            }
        }

        private LinkFactory()
        {
            this.log4 = new Log4();
        }

        internal IWebSocketLink CreateWebSocketLink(string name, WebScoketServerEndpoint endpoint, IProtocolContext protocolContext, INetLinkHeartbeat linkHeartbeat = null)
        {
            var item = protocolContext as ProtocolContext;
            if (item == null) return null;
            return new WebSocketLink(name, endpoint, item, this.log4, linkHeartbeat);
        }

        internal INetLink CreateTcpLink(string name, TcpServerEndpoint endpoint, IProtocolContext protocolContext, INetLinkHeartbeat linkHeartbeat = null)
        {
            var item = protocolContext as ProtocolContext;
            if (item == null) return null;
            return new TcpLink(name, endpoint, item, this.log4, linkHeartbeat);
        }

        IWebSocketLink INetLinkFactory.CreateWebSocketLink(string name, WebScoketServerEndpoint endpoint, IProtocolContext protocolContext, INetLinkHeartbeat linkHeartbeat)
        {
            return this.CreateWebSocketLink(name, endpoint, protocolContext, linkHeartbeat);
        }

        INetLink INetLinkFactory.CreateTcpLink(string name, TcpServerEndpoint endpoint, IProtocolContext protocolContext, INetLinkHeartbeat linkHeartbeat)
        {
            return this.CreateTcpLink(name, endpoint, protocolContext, linkHeartbeat);
        }
    }
}
