/*
 * Event message type whose payload is a list of Gift values.
 */
using System.Collections.Generic;
using Calabash.Platform.Model;

namespace Calabash.Platform.Protocol.ServerContract
{
    class GiftChangedMessage : EventMessage<List<Gift>>
    {
    }
}
