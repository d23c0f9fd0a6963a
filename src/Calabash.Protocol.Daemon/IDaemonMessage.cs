namespace Calabash.Protocol.Daemon
{
    /// <summary>
    /// Marker for messages of the daemon set, exchanged between DanmakuProxy and the daemon.
    /// </summary>
    public interface IDaemonMessage : IMessage
    {
    }

    public interface IDaemonReqMessage : IDaemonMessage, IReqMessage
    {
    }

    public interface IDaemonRespMessage : IDaemonMessage, IRespMessage
    {
    }
}
