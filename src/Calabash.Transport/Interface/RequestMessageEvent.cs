/*
 * Event pairing a typed request message with its client, both set only in the constructor.
 */
using Calabash.Common;
using Calabash.Protocol;
using Calabash.Transport.Interface;

namespace Calabash.Transport.Interface {
    /// <summary>
    /// The type parameter lets handlers get a specific ReqMessage subtype without casting.
    /// </summary>
    internal class RequestMessageEvent<TMessage> : IEvent where TMessage : ReqMessage {

        public RequestMessageEvent(IClient client, TMessage msg) {
            Client = client;
            Message = msg;
        }

        public IClient Client { get; private set; }

        public TMessage Message { get; private set; }
    }
}
