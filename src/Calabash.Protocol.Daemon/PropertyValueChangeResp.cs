using System.Collections.Generic;
using Calabash.Platform.Model;

namespace Calabash.Protocol.Daemon
{
    /// <summary>
    /// Property values that changed; items comes back as a List. Code 2009 in the daemon code service.
    /// </summary>
    public class PropertyValueChangeResp : DaemonRespMessage
    {
        public IEnumerable<PropertyValue> items;
    }
}
