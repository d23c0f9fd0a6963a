/*
 * Dispatches an event by reflection: it builds IEventHandler<T> for the event's runtime type, asks
 * the Autofac scope for every registration of it and invokes Handler on each.
 */
using System.Collections;
using System.Collections.Generic;
using Autofac;

namespace Calabash.Common
{
    /// <summary>
    /// Hands each event to every registered IEventHandler of the event's exact type.
    /// </summary>
    [Inject]
    public class EventBus : IEventBus
    {
        private readonly ILifetimeScope scope;

        public EventBus(ILifetimeScope scope)
        {
            this.scope = scope;
        }

        public void Publish(IEvent message)
        {
            if (message == null) return;
            // Uses the runtime type, so a handler written for a base event type receives nothing.
            var handlerType = typeof(IEventHandler<>).MakeGenericType(message.GetType());
            var handler = handlerType.GetMethod("Handler");
            foreach (var item in (IEnumerable)scope.Resolve(typeof(IEnumerable<>).MakeGenericType(handlerType)))
            {
                handler.Invoke(item, new object[] { message });
            }
        }
    }
}
