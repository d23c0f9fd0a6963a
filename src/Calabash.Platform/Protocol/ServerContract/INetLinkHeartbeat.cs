/*
 * Heartbeat contract made of an interval value and a callback that receives the link and context.
 */
using System;

namespace Calabash.Platform.Protocol.ServerContract
{
    interface INetLinkHeartbeat
    {
        int HeartbeatTimer { get;  }

        Action<INetLink, IProtocolContext> OnHeart { get; }
    }
}
