/*
 * Contract for one named network connection, with async Connect and Close, Send of INetLinkData,
 * an optional crypto transform, and events for open, close reason, error and incoming data.
 */
using System;
using System.Threading.Tasks;
using Calabash.Platform.Model;

namespace Calabash.Platform.Protocol.ServerContract
{
    interface INetLink
    {
        String Name { get; }

        Task Connect();

        Task Close(String reson);

        void SetCryptoTransform(ICryptoTransform cryptoTransform);

        void Send(INetLinkData data);

        event EventHandler OnOpen;

        event EventHandler<EventArgs<String>> OnClosed;

        event EventHandler<EventArgs<Exception>> OnError;

        event EventHandler<EventArgs<INetLinkData>> OnData;
    }
}
