namespace Calabash.Protocol
{
    /// <summary>
    /// Marker for messages of the common set, shared by every service.
    /// </summary>
    public interface ICommonMessage : IMessage
    {
    }

    public interface ICommonReqMessage : ICommonMessage, IReqMessage
    {
    }

    public interface ICommonRespMessage : ICommonMessage, IRespMessage
    {
    }
}
