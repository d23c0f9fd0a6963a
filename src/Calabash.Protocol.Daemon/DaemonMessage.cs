namespace Calabash.Protocol.Daemon
{
    /// <summary>
    /// Marker base for message types in the daemon set.
    /// </summary>
    public class DaemonMessage : Message, IDaemonMessage
    {
    }

    /// <summary>
    /// Marker base for requests in the daemon message set.
    /// </summary>
    public class DaemonReqMessage : ReqMessage, IDaemonReqMessage
    {
    }

    /// <summary>
    /// Marker base for responses in the daemon message set.
    /// </summary>
    public class DaemonRespMessage : RespMessage, IDaemonRespMessage
    {
    }
}
