namespace Calabash.Platform.Protocol.ServerContract
{
    /// <summary>
    /// A binary frame received on or sent through a link.
    /// </summary>
    interface IByteArrayLinkData : INetLinkData<byte[]>
    {
    }

    /// <summary>
    /// A text frame received on or sent through a link.
    /// </summary>
    interface IStringLinkData : INetLinkData<string>
    {
    }
}
