/*
 * Marker interface for link payloads, plus a generic variant that exposes typed Data.
 */
namespace Calabash.Platform.Protocol.ServerContract
{
    interface INetLinkData
    {
    }

    interface INetLinkData<T>:INetLinkData
    {
        T Data { get; set; }
    }
}
