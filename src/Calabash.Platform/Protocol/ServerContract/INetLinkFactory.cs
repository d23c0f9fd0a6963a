/*
 * Factory contract that builds WebSocket or TCP links from a name, endpoint and protocol context;
 * the heartbeat is optional and defaults to null, and TCP creation returns plain INetLink.
 */
using Calabash.Platform.Model;

namespace Calabash.Platform.Protocol.ServerContract
{
    interface INetLinkFactory
    {
        IWebSocketLink CreateWebSocketLink(string name,WebScoketServerEndpoint endpoint, IProtocolContext protocolContext,INetLinkHeartbeat linkHeartbeat = null);
        
        INetLink CreateTcpLink(string name,TcpServerEndpoint endpoint, IProtocolContext protocolContext,INetLinkHeartbeat linkHeartbeat = null);
    }
}
