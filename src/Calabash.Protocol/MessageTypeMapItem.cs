/*
 * Pairs an integer message code with the CLR Type it identifies. The constructor only stores both
 * values in public, writable fields.
 */
using System;

namespace Calabash.Protocol
{
    public class MessageTypeMapItem
    {
        /// <summary>
        /// code
        /// </summary>
        public int messageTypeCode;
        public Type messageType;
        public MessageTypeMapItem(int code, Type type)
        {
            this.messageTypeCode = code;
            this.messageType = type;
        }
        
    }
}
