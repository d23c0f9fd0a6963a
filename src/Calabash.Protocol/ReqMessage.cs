/*
 * Abstract base for request messages, adding a ulong order field to the inherited key.
 */
namespace Calabash.Protocol
{
    public abstract class ReqMessage : Message, IReqMessage
    {
        public ulong order;
     
    }
}
