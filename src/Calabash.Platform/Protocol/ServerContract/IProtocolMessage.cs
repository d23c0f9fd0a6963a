/*
 * Contract for a decoded message, giving its source link, a type string, its untyped data, and a
 * typed generic variant.
 */
using System;
using Calabash.Platform.Model;

namespace Calabash.Platform.Protocol.ServerContract
{
    interface IProtocolMessage
    {
        INetLink Link { get; }
        String MsgType { get; }

        object GetData();
    }



    interface IProtocolMessage<T>:IProtocolMessage where T : class
    {
        T Data { get; }
    }
}
