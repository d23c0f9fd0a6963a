/*
 * Contract for a startable, stoppable acceptor that hands each accepted client to a callback; its
 * accept limit is write-only.
 */
using System;

namespace Calabash.Transport.Interface {
    internal interface IListener {
        int MaxAcceptClient {
            set;
        }

        IEndPointProvider EndPointProvider { get; }

        Action<IClient> OnAcceptClient {
            get;
            set;
        }

        void Start();
        void Stop();
    }
}
