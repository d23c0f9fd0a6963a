/*
 * IPEndPoint that also satisfies IEndPoint, so the transport can carry TCP addresses.
 */
using Calabash.Transport.Interface;
using System.Net;

namespace Calabash.Transport.Service.Tcp
{
    class TcpEndPoint : IPEndPoint, IEndPoint
    {
        internal TcpEndPoint(IPAddress ip, int port) : base(ip, port)
        {
        }
    }
}
