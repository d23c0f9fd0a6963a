/*
 * Event message that holds the danmu text to send, the target links and a request id.
 */
using System.Collections.Generic;

namespace Calabash.Platform.Protocol.ServerContract
{
    class SendDanmuMessage : EventMessage<string>
    {
        internal IEnumerable<INetLink> Links { get; set; }
        internal string requestId;
    }
}
