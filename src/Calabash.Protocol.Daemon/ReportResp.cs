using Calabash.Platform.Model.Common;

namespace Calabash.Protocol.Daemon
{
    /// <summary>
    /// A report of the room session. Code 2012 in the daemon code service.
    /// </summary>
    public class ReportResp : DaemonRespMessage
    {
        public Log report;
    }
}
