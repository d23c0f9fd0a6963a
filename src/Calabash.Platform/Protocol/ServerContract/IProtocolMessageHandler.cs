/*
 * Handles any IProtocolMessage subtype generically, with access to the shared protocol context.
 */
namespace Calabash.Platform.Protocol.ServerContract
{
    interface IProtocolMessageHandler
    {
        void Handler<T>(T message, IProtocolContext context) where T: IProtocolMessage;
    }
}
