/*
 * Maps the common message classes to the numeric codes 1001 through 1005 and exposes that table
 * through the IMessageTypeCodeService interface.
 */
using System.Collections.Generic;

namespace Calabash.Protocol.Common
{
    class CommonMessageTypeCodeService : IMessageTypeCodeService
    {
        static List<MessageTypeMapItem> list = new List<MessageTypeMapItem>() { 
            new MessageTypeMapItem(1001,typeof(WelcomeResp)), 
            new MessageTypeMapItem(1002,typeof(AuthReq)), 
            new MessageTypeMapItem(1003,typeof(AuthResp)), 
            new MessageTypeMapItem(1004,typeof(HeartBeatReq)), 
            new MessageTypeMapItem(1005,typeof(HeartBeatResp)) 
        };

        IEnumerable<MessageTypeMapItem> IMessageTypeCodeService.Items
        {
            // Returns the one shared static list itself, not a copy, and only through the
            // interface, because Items is implemented explicitly.
            get { return list; }
        }
    }
}
