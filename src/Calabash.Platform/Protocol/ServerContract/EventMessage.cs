/*
 * Generic base for event messages that carries one typed Message payload and implements
 * IEventMessage.
 */
namespace Calabash.Platform.Protocol.ServerContract
{
    class EventMessage<T> : IEventMessage
    {
        internal T Message { get; set; }
    }
}
