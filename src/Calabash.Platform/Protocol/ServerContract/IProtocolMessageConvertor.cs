/*
 * Converts raw data arriving on a given link into an IProtocolMessage, using the context.
 */
namespace Calabash.Platform.Protocol.ServerContract
{
    interface IProtocolMessageConvertor
    {
        IProtocolMessage ToProtocolMessage(INetLink link,INetLinkData linkData, IProtocolContext context);
    }
}
