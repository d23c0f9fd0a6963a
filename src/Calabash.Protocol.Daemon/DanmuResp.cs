using Calabash.Platform.Model;

namespace Calabash.Protocol.Daemon
{
    /// <summary>
    /// One danmu of the room; danmu is one of the Danmu classes and travels with its type name. Code 2008 in the daemon code service.
    /// </summary>
    public class DanmuResp : DaemonRespMessage
    {
        public Danmu danmu;
    }
}
