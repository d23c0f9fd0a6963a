/*
 * Picks a random loopback TCP port that no active listener holds and uses it for both the client
 * and server endpoints. Each read of the server endpoint publishes that port to shared memory
 * under ShareMemoryKey. Refresh replaces only the server endpoint with a new port, so after a
 * refresh the client endpoint keeps the original one.
 */
using Calabash.Common;
using Calabash.Transport.Interface;
using Calabash.Transport.Service.Common;
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace Calabash.Transport.Service.Tcp
{
    [Inject]
    class TcpEndPointProvider : IEndPointProvider
    {
        TcpEndPoint clientEndPoint;
        TcpEndPoint serverEndpoint;
        Random rd = new Random();
        string shareMemoryKey = null;

        public TcpEndPointProvider()
        {
            var ipaddr = IPAddress.Parse("127.0.0.1");
            var port = CreatePort();

            clientEndPoint = new TcpEndPoint(ipaddr, port);
            serverEndpoint = new TcpEndPoint(ipaddr, port);
        }

        IEndPoint IEndPointProvider.ServerEndpoint
        {
            // BitConverter gives the port's four bytes, which are cut to BUFFE_SIZE before
            // writing, and the write is repeated on every read of this property.
            get
            {
                // 写入端口信息
                ShareMemoryManagerHelper.Write(shareMemoryKey, BitConverter.GetBytes(serverEndpoint.Port).Take(ShareMemoryManagerHelper.BUFFE_SIZE).ToArray());
                return serverEndpoint;
            }
        }

        internal string ShareMemoryKey
        {
            get
            {
                return shareMemoryKey;
            }

            set
            {
                shareMemoryKey = value;
            }
        }

        /// <summary>
        /// 创建一个本地tcp端口
        /// </summary>
        private int CreatePort()
        {
            // Next excludes its upper bound, so ports fall in 10000 to 19999.
            int port = rd.Next(10000, 20000);

            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            // The listener list is taken once per call, so a port opened after this point can
            // still be returned.
            var ports = ipGlobalProperties.GetActiveTcpListeners().Select(p => p.Port);

            while (ports.Contains(port))
            {
                port = rd.Next(10000, 20000);
            }

            return port;
        }

        /// <summary>
        /// 重新创建一个端口
        /// </summary>
        internal void Refresh()
        {
            var port = CreatePort();
            this.serverEndpoint = new TcpEndPoint(IPAddress.Parse("127.0.0.1"), port);
        }
    }
}
