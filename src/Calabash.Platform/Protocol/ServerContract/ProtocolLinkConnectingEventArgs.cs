/*
 * Arguments handed to IProtocolLink.OnConnecting, holding the endpoint being connected and its
 * protocol context.
 */
using System;
using Calabash.Platform.Model;

namespace Calabash.Platform.Protocol.ServerContract
{
    internal class ProtocolLinkConnectingEventArgs : EventArgs
    {
        internal ServerEndpoint Endpoint { get; set; }
        internal IProtocolContext ProtocolContext { get; set; }
    }
}
