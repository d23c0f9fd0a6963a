/*
 * Room setup contract: Initialize prepares a context for a room id asynchronously, GetRoomGiftList
 * returns that room's gifts synchronously, and it also carries settable extra config.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Calabash.Platform.Model;

namespace Calabash.Platform.Protocol.ServerContract
{
    interface IProtocolInitializer
    {
        Task Initialize(string roomId, IProtocolContext context);

        List<Gift> GetRoomGiftList(string roomId, PlatformDescriptor descriptor);

        IDictionary<String, String> OtherConfig { get; set; }
    }
}
