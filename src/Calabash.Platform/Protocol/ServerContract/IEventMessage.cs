namespace Calabash.Platform.Protocol.ServerContract
{
    /// <summary>
    /// Marker for what IEventMessageService carries; listeners are matched on the exact type.
    /// </summary>
    interface IEventMessage
    {
    }
}
