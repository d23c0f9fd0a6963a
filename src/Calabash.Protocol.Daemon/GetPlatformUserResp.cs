using Calabash.Platform.Model;

namespace Calabash.Protocol.Daemon
{
    /// <summary>
    /// The user the cookies belong to; null when none. Code 2019 in the daemon code service.
    /// </summary>
    public class GetPlatformUserResp : DaemonRespMessage
    {
        public User user;
    }
}
