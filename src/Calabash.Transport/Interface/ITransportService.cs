/*
 * Contract for a service exposing its listeners, with start and stop.
 */
using System.Collections.Generic;

namespace Calabash.Transport.Interface
{
    internal interface ITransportService
    {
        IEnumerable<IListener> Listeners { get; }
        void Start();
        void Stop();
    }
}
