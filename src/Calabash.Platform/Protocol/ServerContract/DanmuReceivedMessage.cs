/*
 * Event message type whose payload is a single Danmu value.
 */
using Calabash.Platform.Model;

namespace Calabash.Platform.Protocol.ServerContract
{
    class DanmuReceivedMessage : EventMessage<Danmu>
    {
    }
}
