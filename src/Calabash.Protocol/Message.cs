/*
 * Abstract root of every message class here, giving each one a public string key field.
 */
namespace Calabash.Protocol
{
    public abstract class Message : IMessage
    {
        public string key;
    }
}
