/*
 * Event message type whose payload is a PropertyValueList.
 */
using Calabash.Platform.Model;

namespace Calabash.Platform.Protocol.ServerContract
{
    class PropertyValueChangedMessage : EventMessage<PropertyValueList>
    {
    }
}
