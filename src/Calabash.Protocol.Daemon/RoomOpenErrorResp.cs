namespace Calabash.Protocol.Daemon
{
    /// <summary>
    /// The room could not be opened. Code 2007 in the daemon code service.
    /// </summary>
    public class RoomOpenErrorResp : DaemonRespMessage
    {
    }
}
