using Calabash.Platform.Model;

namespace Calabash.Protocol.Daemon
{
    /// <summary>
    /// The result of the danmu sent under requestId. Code 2017 in the daemon code service.
    /// </summary>
    public class SendDanmuResp : DaemonRespMessage
    {
        public string requestId;
        public DanmuSendResult result;
    }
}
