/*
 * WebSocket link contract that adds a settable Origin, cookie setting, and a Ping returning a
 * boolean.
 */
using System;

namespace Calabash.Platform.Protocol.ServerContract
{
    interface IWebSocketLink:INetLink
    {
        String Origin { get; set; }

        void SetCookie(String name, String value);

        Boolean Ping();
    }
}
