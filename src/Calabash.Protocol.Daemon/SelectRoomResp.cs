using System.Collections.Generic;
using Calabash.Platform.Model;

namespace Calabash.Protocol.Daemon
{
    /// <summary>
    /// The display properties of the platform the room is on. Code 2004 in the daemon code service.
    /// </summary>
    public class SelectRoomResp : DaemonRespMessage
    {
        public List<DisplayProperty> propertyList;
    }
}
