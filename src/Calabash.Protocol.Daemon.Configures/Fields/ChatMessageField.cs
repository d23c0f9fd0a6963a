/*
 * Declares a DanmuField subtype whose only member is an empty parameterless constructor.
 */
using System.Security.Cryptography;

namespace Calabash.Protocol.Daemon.Configures.Fields
{
    public class ChatMessageField : DanmuField
    {
        public ChatMessageField()
        {

        }
    }
}
