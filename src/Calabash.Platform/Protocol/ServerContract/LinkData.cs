/*
 * Concrete link payload holders: the generic LinkData, plus byte-array and string variants tagged
 * with model interfaces.
 */
using Calabash.Platform.Model;

namespace Calabash.Platform.Protocol.ServerContract
{
    class LinkData<T> : INetLinkData<T>
    {
        public T Data { get; set; }
    }

    class ByteArrayLinkData : LinkData<byte[]>, IByteArrayLinkData
    {
    }

    class StringLinkData : LinkData<string>, IStringLinkData
    {
    }
}
