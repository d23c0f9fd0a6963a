/*
 * Contract for a connected peer that takes requests through a settable callback, sends responses
 * and raises an event when closed.
 */
using System;

using Calabash.Protocol;

namespace Calabash.Transport.Interface {
    internal interface IClient : IEquatable<IClient> {
        Guid Id { get; }
        void Close();
        void Send(RespMessage data);
        event EventHandler OnClosed;
        Action<IClient, ReqMessage> OnMessage { get; set; }
    }
}
