/*
 * Plain holder of a server's IP address string and port.
 */
using Calabash.Transport.Service.Common;

namespace Calabash.Transport.Service.Tcp
{
    class TcpServerEndpoint : ServerEndpoint
    {
        public string IPAddr;
        public int Port;
    }
}
