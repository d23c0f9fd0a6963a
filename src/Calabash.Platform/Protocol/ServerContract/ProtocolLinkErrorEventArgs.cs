/*
 * Error arguments for IProtocolLink.OnError that name the failing link and its exception.
 */
using System;

namespace Calabash.Platform.Protocol.ServerContract
{
    class ProtocolLinkErrorEventArgs :EventArgs
    {
        internal INetLink Link { get; set; }
        internal Exception Exception { get; set; }
    }
}
