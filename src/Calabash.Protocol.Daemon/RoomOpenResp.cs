using Calabash.Platform.Model;

namespace Calabash.Protocol.Daemon
{
    /// <summary>
    /// The room is open; InitData holds its room, anchor, gifts and faces. Code 2006 in the daemon code service.
    /// </summary>
    public class RoomOpenResp : DaemonRespMessage
    {
        public ProtocolPreparedEventArgs InitData;
    }
}
