/*
 * Contract for any source of code-to-type pairs, which callers read as an enumerable of
 * MessageTypeMapItem.
 */
using System.Collections.Generic;

namespace Calabash.Protocol
{
    public interface IMessageTypeCodeService
    {
        IEnumerable<MessageTypeMapItem> Items { get; }
    }
}
