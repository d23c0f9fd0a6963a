/*
 * TCP link contract that adds one event, raised when an empty packet is received.
 */
using System;
using Calabash.Platform.Model;

namespace Calabash.Platform.Protocol.ServerContract
{
    interface ITcpLink:INetLink
    {
        event EventHandler OnReceiveEmptyPacket;

    }
}
