/*
 * Abstract base for response messages, adding a short respCode field to the inherited key.
 */
namespace Calabash.Protocol
{
    public  abstract class RespMessage : Message,IRespMessage
    {
        public short respCode;
    }
}
