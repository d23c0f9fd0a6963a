using System.Collections.Generic;

namespace Calabash.Protocol.Daemon
{
    /// <summary>
    /// Asks whose cookies these are on a platform; answered by GetPlatformUserResp. Code 2018 in the daemon code service.
    /// </summary>
    public class GetPlatformUserReq : DaemonReqMessage
    {
        public string platformId;
        public Dictionary<string, string> cookies;
    }
}
