using System.Collections.Generic;

namespace Calabash.Protocol.Daemon
{
    /// <summary>
    /// Hands cookies to the client's room for the login; answered by UserLoginSuccessed. Code 2014 in the daemon code service.
    /// </summary>
    public class SetLinkAuthReq : DaemonReqMessage
    {
        public Dictionary<string, string> cookies;
    }
}
