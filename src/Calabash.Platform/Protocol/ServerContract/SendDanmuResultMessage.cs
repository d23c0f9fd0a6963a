/*
 * Event message pairing a request id with its DanmuSendResult; it implements IEventMessage
 * directly without the EventMessage base.
 */
using Calabash.Platform.Model;

namespace Calabash.Platform.Protocol.ServerContract
{
    class SendDanmuResultMessage : IEventMessage
    {
        internal string requestId;
        internal DanmuSendResult result;
    }
}
