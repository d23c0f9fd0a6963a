using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calabash.Platform.Model;
using Calabash.Platform.Protocol.ServerContract;

namespace Calabash.Platform.Common
{
    /// <summary>
    /// Holds one connect's network links: the plug-in adds them in OnConnecting, their data comes
    /// out through the convertor as OnData, and a link's error comes out as OnError naming it.
    /// </summary>
    internal class ProtocolLink : IProtocolLink
    {
        private readonly INetLinkFactory linkFactory;
        private readonly ProtocolContext protocolContext;
        private readonly IProtocolMessageConvertor protocolMessageConvertor;
        private List<INetLink> netLinks = new List<INetLink>();
        private Action<ProtocolLinkConnectingEventArgs> onConnecting;

        event EventHandler<EventArgs<string>> onClosed;
        event EventHandler<ProtocolLinkErrorEventArgs> onError;
        event EventHandler<EventArgs<IProtocolMessage>> onData;

        internal ProtocolLink(INetLinkFactory linkFactory, ProtocolContext protocolContext, IProtocolMessageConvertor protocolMessageConvertor)
        {
            this.linkFactory = linkFactory;
            this.protocolContext = protocolContext;
            this.protocolMessageConvertor = protocolMessageConvertor;
        }

        /// <summary>
        /// The plug-in adds its links in OnConnecting; all of them are then connected, and a link
        /// that fails to connect fails the returned task.
        /// </summary>
        private async Task Connect(ServerEndpoint endpoint)
        {
            if (onConnecting != null) onConnecting(new ProtocolLinkConnectingEventArgs { Endpoint = endpoint, ProtocolContext = protocolContext });
            await Task.WhenAll(netLinks.ToList().Select(p => p.Connect()));
        }

        /// <summary>
        /// Closes every link, then raises OnClosed with the same reason.
        /// </summary>
        private async Task Close(string reson)
        {
            await Task.WhenAll(netLinks.ToList().Select(p => p.Close(reson)));
            if (onClosed != null) onClosed(this, new EventArgs<string> { Data = reson });
        }

        private void AddNetLink(INetLink link)
        {
            if (link == null) return;
            link.OnData += (s, e) =>
            {
                var message = protocolMessageConvertor.ToProtocolMessage(link, e.Data, protocolContext);
                if (message != null && onData != null) onData(this, new EventArgs<IProtocolMessage> { Data = message });
            };
            link.OnError += (s, e) =>
            {
                if (onError != null) onError(this, new ProtocolLinkErrorEventArgs { Link = link, Exception = e.Data });
            };
            netLinks.Add(link);
        }

        /// <summary>
        /// Hands the text to the plug-in's SendDanmuMessage handler, which puts it on the wire.
        /// </summary>
        private void Send(string dm, string requestId)
        {
            protocolContext.eventMessageService.SendMessage(new SendDanmuMessage { Message = dm, Links = netLinks.ToList(), requestId = requestId });
        }

        Task IProtocolLink.Connect(ServerEndpoint endpoint)
        {
            return this.Connect(endpoint);
        }

        Task IProtocolLink.Close(string reson)
        {
            return this.Close(reson);
        }

        IEnumerable<INetLink> IProtocolLink.NetLinks
        {
            get { return netLinks.ToList(); }
        }

        void IProtocolLink.AddNetLink(INetLink link)
        {
            this.AddNetLink(link);
        }

        Action<ProtocolLinkConnectingEventArgs> IProtocolLink.OnConnecting
        {
            set { onConnecting = value; }
        }

        void IProtocolLink.Send(string dm, string requestId)
        {
            this.Send(dm, requestId);
        }

        event EventHandler<EventArgs<string>> IProtocolLink.OnClosed
        {
            add { this.onClosed += value; }
            remove { this.onClosed -= value; }
        }

        event EventHandler<ProtocolLinkErrorEventArgs> IProtocolLink.OnError
        {
            add { this.onError += value; }
            remove { this.onError -= value; }
        }

        event EventHandler<EventArgs<IProtocolMessage>> IProtocolLink.OnData
        {
            add { this.onData += value; }
            remove { this.onData -= value; }
        }
    }
}
