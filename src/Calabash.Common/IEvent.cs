namespace Calabash.Common
{
    /// <summary>
    /// Marker for what the event bus carries.
    /// </summary>
    public interface IEvent
    {
    }

    public interface IEventBus
    {
        void Publish(IEvent message);
    }

    public interface IEventHandler<TEvent> where TEvent : IEvent
    {
        void Handler(TEvent message);
    }
}
