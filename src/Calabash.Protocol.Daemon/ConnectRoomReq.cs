namespace Calabash.Protocol.Daemon
{
    /// <summary>
    /// Opens the room for this client; answered by RoomOpenResp or RoomOpenErrorResp, then the room's events. Code 2005 in the daemon code service.
    /// </summary>
    public class ConnectRoomReq : DaemonReqMessage
    {
        public string platformId;
        public string room;
    }
}
