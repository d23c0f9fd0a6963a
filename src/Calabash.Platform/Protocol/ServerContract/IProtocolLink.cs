/*
 * Contract that groups several INetLinks behind one protocol connection: it connects to an
 * endpoint, closes with a reason, adds links, and raises events.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Calabash.Platform.Model;

namespace Calabash.Platform.Protocol.ServerContract
{
    interface IProtocolLink
    {
        Task Connect(ServerEndpoint endpoint);

        Task Close(string reson);

        IEnumerable<INetLink> NetLinks { get; }

        void AddNetLink(INetLink link);

        /// <summary>
        /// OnConnecting is set-only, so it holds a single callback rather than an event subscriber
        /// list, and it receives the endpoint and context.
        /// </summary>
        Action<ProtocolLinkConnectingEventArgs> OnConnecting { set; }

        event EventHandler<EventArgs<String>> OnClosed;

        event EventHandler<ProtocolLinkErrorEventArgs> OnError;

        event EventHandler<EventArgs<IProtocolMessage>> OnData;

        void Send(String dm, string requestId);
    }
}
