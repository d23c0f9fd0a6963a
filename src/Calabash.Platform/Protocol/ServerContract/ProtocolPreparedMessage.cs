/*
 * Event message type whose payload is a ProtocolPreparedEventArgs value.
 */
using Calabash.Platform.Model;

namespace Calabash.Platform.Protocol.ServerContract
{
    class ProtocolPreparedMessage : EventMessage<ProtocolPreparedEventArgs>
    {
    }
}
