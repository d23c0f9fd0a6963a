/*
 * Listens on the endpoint from TcpEndPointProvider and wraps each accepted connection in a
 * CalabashTcpClient. If the first attempt to listen fails, Start asks the provider for a new port
 * and tries once more. A failure on that second attempt is not caught and reaches the caller.
 */
using Calabash.Common;
using Calabash.Transport.Interface;
using Calabash.Transport.Service.Common;
using System;
using System.Net.Sockets;

namespace Calabash.Transport.Service.Tcp
{
    [Inject]
    sealed class CalabashTcpListener : CalabashListener
    {
        int faultCount = 0;

        TcpListener listener = null;

        public CalabashTcpListener(TcpEndPointProvider Provider, Log4 log4) : base(log4)
        {
            this.Provider = Provider;
        }

        TcpEndPointProvider Provider { get; set; }

        protected override IEndPointProvider GetEndPointProvider()
        {
            return Provider;
        }

        protected override void Start()
        {
            // The count starts at zero on every call, so it is 1 at the check and exactly one
            // retry is made.
            faultCount = 0;
            try
            {
                _Start();
            }
            catch (Exception)
            {
                faultCount = faultCount + 1;
                if (faultCount < 10)
                {
                    Provider.Refresh();
                    _Start();
                }
            }
        }

        void _Start()
        {
            var endPoint = GetEndPointProvider().ServerEndpoint as TcpEndPoint;
            listener = new TcpListener(endPoint);
            listener.Start();
        }

        protected override void Stop()
        {
            listener.Stop();
        }

        protected override IClient AcceptClient()
        {
            IClient client = null;
            try
            {
                // This call blocks until a connection arrives.
                TcpClient tcpclient = listener.AcceptTcpClient();
                client = new CalabashTcpClient(tcpclient);
            }
            catch (SocketException e)
            {
                throw e;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
            }
            return client;
        }
    }
}
