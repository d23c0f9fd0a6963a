using System.Collections.Generic;
using Calabash.Platform.Model;

namespace Calabash.Protocol.Daemon
{
    /// <summary>
    /// The daemon's platform descriptors. Code 2002 in the daemon code service.
    /// </summary>
    public class GetSupportPlatformListResp : DaemonRespMessage
    {
        public List<PlatformDescriptor> List;
    }
}
