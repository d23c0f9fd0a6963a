using System.Collections.Generic;
using Calabash.Platform.Model;

namespace Calabash.Protocol.Daemon
{
    /// <summary>
    /// The room's new gift list. Code 2011 in the daemon code service.
    /// </summary>
    public class GiftListChangedResp : DaemonRespMessage
    {
        public List<Gift> items;
    }
}
