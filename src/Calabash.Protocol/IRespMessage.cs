namespace Calabash.Protocol
{
    /// <summary>
    /// Marker for messages the server sends to a client.
    /// </summary>
    public interface IRespMessage : IMessage
    {
    }
}
