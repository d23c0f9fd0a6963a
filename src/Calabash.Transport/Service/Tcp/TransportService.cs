/*
 * Forwards clients accepted by the injected TCP listeners to the client manager. Start sets each
 * listener's OnAcceptClient callback to ClientManager.Accept before starting it, and Stop stops
 * the same listeners.
 */
using Calabash.Common;
using Calabash.Transport.Interface;
using System.Collections.Generic;

namespace Calabash.Transport.Service.Tcp
{
    /// <summary>
    /// Starts and stops all injected TCP listeners and hands their accepted clients to the client
    /// manager.
    /// </summary>
    [Inject]
    class TransportService : ITransportService
    {
        IEnumerable<CalabashTcpListener> listeners = null;

        public TransportService(IClientManager ClientManager, IEnumerable<CalabashTcpListener> Listeners)
        {
            this.ClientManager = ClientManager;
            this.listeners = Listeners;
        }

        IClientManager ClientManager { get; set; }

        /// <summary>
        /// Returns the injected listener sequence as IListener, so Start and Stop go over the same
        /// listeners.
        /// </summary>
        public IEnumerable<IListener> Listeners
        {
            get
            {
                return listeners;
            }
        }

        void OnAcceptClient(IClient client)
        {
            ClientManager.Accept(client);
        }

        void ITransportService.Start()
        {
            foreach (IListener listener in Listeners)
            {
                listener.OnAcceptClient = OnAcceptClient;
                listener.Start();
            }
        }

        void ITransportService.Stop()
        {
            foreach (IListener listener in Listeners)
            {
                // Stop leaves OnAcceptClient assigned, and a later Start assigns it again.
                listener.Stop();
            }
        }
    }
}
