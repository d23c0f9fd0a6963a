/*
 * Publish-subscribe contract for IEventMessage values: listeners register per message type and get
 * back a Guid handle, which RemoveHandler later uses to remove them.
 */
using System;

namespace Calabash.Platform.Protocol.ServerContract
{
    interface IEventMessageService
    {
        void SendMessage(IEventMessage message);
        void PostMessage(IEventMessage message);
        Guid OnMessage<TMessage>(Action<TMessage> listener) where TMessage : class ,IEventMessage;

        void RemoveHandler(Guid hanlderId);
        void RemoveHandler<TMessage>();

        Guid[] GetHandler<TMessage>();
    }
}
