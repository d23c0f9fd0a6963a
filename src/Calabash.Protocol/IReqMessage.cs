namespace Calabash.Protocol
{
    /// <summary>
    /// Marker for messages a client sends to the server.
    /// </summary>
    public interface IReqMessage : IMessage
    {
    }
}
