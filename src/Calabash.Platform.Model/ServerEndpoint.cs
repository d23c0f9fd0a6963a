/*
 * Server endpoint types: a named, described base with TCP, WebSocket and Comet variants.
 */
using System;

namespace Calabash.Platform.Model
{
    /// <summary>
    /// It is abstract, so a concrete subclass supplies the transport fields.
    /// </summary>
    public abstract class ServerEndpoint
    {
        /// <summary>
        /// 服务器名称
        /// </summary>
        public string Name;

        /// <summary>
        /// 描述
        /// </summary>
        public string Description;

    }

    /// <summary>
    /// The address is held as a string, with a numeric port.
    /// </summary>
    public class TcpServerEndpoint : ServerEndpoint
    {
        public string IPAddr;

        public int Port;
    }

    public class WebScoketServerEndpoint : ServerEndpoint
    {
        public string Uri;

        public string SubProtocols;
    }

    public class CometServerEndpoint : ServerEndpoint
    {
        public string Uri;

    }
}
