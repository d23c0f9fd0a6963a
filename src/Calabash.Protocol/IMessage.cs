namespace Calabash.Protocol
{
    /// <summary>
    /// Marker for every message that travels in a packet.
    /// </summary>
    public interface IMessage
    {
    }
}
