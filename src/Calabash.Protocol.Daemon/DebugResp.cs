namespace Calabash.Protocol.Daemon
{
    /// <summary>
    /// A debug line of the room session. Code 2013 in the daemon code service.
    /// </summary>
    public class DebugResp : DaemonRespMessage
    {
        public string debug;
    }
}
