namespace Calabash.Protocol.Daemon
{
    /// <summary>
    /// Asks for a room's display properties; answered by SelectRoomResp. Code 2003 in the daemon code service.
    /// </summary>
    public class SelectRoomReq : DaemonReqMessage
    {
        public string platformId;
        public string roomId;
    }
}
