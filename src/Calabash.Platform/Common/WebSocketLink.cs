/*
 * Adapts a WebSocketSharp client to the platform's Link. Received binary and text frames are
 * decrypted when a transform is set, then queued on messages, and Send encrypts the same way. A
 * drop is reported through FireOnError at most once, and only after Connect has succeeded and
 * before Close has started.
 */
using System;
using Calabash.Platform.Model;
using Calabash.Platform.Protocol.ServerContract;
using WebSocketSharp;

namespace Calabash.Platform.Common
{
    /// <summary>
    /// WebSocket link on WebSocketSharp's client: binary frames go into the message queue as
    /// ByteArrayLinkData, text frames as StringLinkData, decrypted once a transform is set; a drop
    /// not asked for by Close comes out as OnError.
    /// </summary>
    internal class WebSocketLink : Link, IWebSocketLink
    {
        private readonly WebSocket webSocket;
        /// <summary>
        /// Set only by Connect, after the handshake reached Open, so errors raised during a failed
        /// connect are not reported.
        /// </summary>
        private volatile bool connected = false;
        /// <summary>
        /// Set by Close or by the first Drop; once set, every later drop is ignored.
        /// </summary>
        private volatile bool closing = false;

        internal WebSocketLink(string name, WebScoketServerEndpoint endpoint, ProtocolContext protocolContext, Log4 log4, INetLinkHeartbeat linkHeartbeat = null)
            : base(name, endpoint, protocolContext, log4, linkHeartbeat)
        {
            // The two-argument constructor is used only when SubProtocols is non-empty.
            webSocket = string.IsNullOrEmpty(endpoint.SubProtocols) ? new WebSocket(endpoint.Uri) : new WebSocket(endpoint.Uri, endpoint.SubProtocols);
            // Library log lines go to log4 at debug level, message text only.
            webSocket.Log.Output = (d, s) => log4.Debug(d.Message);
            webSocket.OnMessage += (s, e) =>
            {
                // A frame that is neither binary nor text is not queued.
                if (e.IsBinary)
                    messages.Add(new ByteArrayLinkData { Data = cryptoTransform != null ? cryptoTransform.Decrypt(e.RawData) : e.RawData });
                else if (e.IsText)
                    messages.Add(new StringLinkData { Data = cryptoTransform != null ? cryptoTransform.Decrypt(e.Data) : e.Data });
            };
            // An error event without an exception is wrapped around its message, so the handler
            // always receives an Exception.
            webSocket.OnError += (s, e) => Drop(e.Exception ?? new Exception(e.Message));
            // A server close also goes through Drop; when Close started it, closing is already
            // true and no error is raised.
            webSocket.OnClose += (s, e) => Drop(new Exception("连接已被服务器关闭:" + e.Reason));
        }

        private void Drop(Exception e)
        {
            if (!connected || closing) return;
            closing = true;
            FireOnError(new EventArgs<Exception> { Data = e });
        }

        /// <summary>
        /// Throws when the handshake fails.
        /// </summary>
        protected override void Connect()
        {
            webSocket.Connect();
            // Connect blocks until the handshake ends, so a failure is turned into an exception
            // here, and connected stays false.
            if (webSocket.ReadyState != WebSocketState.Open) throw new Exception("WebSocket连接失败:" + ((WebScoketServerEndpoint)endpoint).Uri);
            connected = true;
            FireOnOpen(new System.EventArgs());
        }

        protected override void Close(string reson)
        {
            // Set before webSocket.Close, so the OnClose that call raises is swallowed by Drop
            // rather than reported as an error.
            closing = true;
            webSocket.Close();
            FireOnClose(new EventArgs<string> { Data = reson });
        }

        /// <summary>
        /// Byte-array data goes as a binary frame, string data as a text frame.
        /// </summary>
        protected override void Send(INetLinkData data)
        {
            var text = data as INetLinkData<string>;
            if (text != null)
                webSocket.Send(cryptoTransform != null ? cryptoTransform.Encrypt(text.Data) : text.Data);
            else
            {
                // Anything that is not string data must be byte-array data, or this cast throws.
                byte[] bytes = ((INetLinkData<byte[]>)data).Data;
                webSocket.Send(cryptoTransform != null ? cryptoTransform.Encrypt(bytes) : bytes);
            }
        }

        string IWebSocketLink.Origin
        {
            get { return webSocket.Origin; }
            set { webSocket.Origin = value; }
        }

        void IWebSocketLink.SetCookie(string name, string value)
        {
            webSocket.SetCookie(new WebSocketSharp.Net.Cookie(name, value));
        }

        bool IWebSocketLink.Ping()
        {
            return webSocket.Ping();
        }
    }
}
