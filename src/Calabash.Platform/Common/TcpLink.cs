using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using Calabash.Platform.Model;
using Calabash.Platform.Protocol.ServerContract;

namespace Calabash.Platform.Common
{
    /// <summary>
    /// TCP link: each read goes into the message queue as one ByteArrayLinkData, decrypted once a
    /// transform is set; a drop not asked for by Close comes out as OnError.
    /// </summary>
    internal class TcpLink : Link
    {
        private TcpClient client;
        private NetworkStream stream;
        private volatile bool closing = false;

        internal TcpLink(string name, TcpServerEndpoint endpoint, ProtocolContext protocolContext, Log4 log4, INetLinkHeartbeat linkHeartbeat = null)
            : base(name, endpoint, protocolContext, log4, linkHeartbeat)
        {
        }

        /// <summary>
        /// Throws when the server can't be reached; the read loop starts once connected.
        /// </summary>
        protected override void Connect()
        {
            var tcpEndpoint = (TcpServerEndpoint)endpoint;
            client = new TcpClient();
            client.Connect(tcpEndpoint.IPAddr, tcpEndpoint.Port);
            stream = client.GetStream();
            Task.Factory.StartNew(Receive, TaskCreationOptions.LongRunning);
            FireOnOpen(new System.EventArgs());
        }

        private void Receive()
        {
            byte[] buffer = new byte[64 * 1024];
            try
            {
                while (true)
                {
                    int count = stream.Read(buffer, 0, buffer.Length);
                    if (count == 0) throw new Exception("连接已被服务器关闭");
                    byte[] data = new byte[count];
                    Array.Copy(buffer, data, count);
                    messages.Add(new ByteArrayLinkData { Data = cryptoTransform != null ? cryptoTransform.Decrypt(data) : data });
                }
            }
            catch (Exception e)
            {
                if (!closing) FireOnError(new EventArgs<Exception> { Data = e });
            }
        }

        protected override void Close(string reson)
        {
            closing = true;
            if (client != null) client.Close();
            FireOnClose(new EventArgs<string> { Data = reson });
        }

        /// <summary>
        /// Sends the bytes of a byte-array data; a failed write throws to the caller.
        /// </summary>
        protected override void Send(INetLinkData data)
        {
            byte[] bytes = ((INetLinkData<byte[]>)data).Data;
            if (cryptoTransform != null) bytes = cryptoTransform.Encrypt(bytes);
            lock (this)
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
