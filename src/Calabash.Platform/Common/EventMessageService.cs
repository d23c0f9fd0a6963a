/*
 * Holds typed listeners in a shared list and delivers event messages to them, either on the
 * caller's thread or each on its own task. A listener registers for one message type and gets back
 * an id, which it can later use to unsubscribe. Messages are matched to listeners by their exact
 * runtime type. Callers reach everything through the explicit IEventMessageService members, which
 * forward to the private methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calabash.Platform.Protocol.ServerContract;

namespace Calabash.Platform.Common
{
    internal class EventMessageService : IEventMessageService
    {
        /// <summary>
        /// Every read and change of the list holds its lock, since links subscribe, clean up and
        /// dispatch from several threads; listeners run outside it, on a copy.
        /// </summary>
        List<ListenerItem> ListenerList = new List<ListenerItem>();

        class ListenerItem
        {
            internal Guid id;
            internal Type messageType;
            internal Action<IEventMessage> action;
        }

        /// <summary>
        /// Wraps the typed listener in an untyped action. The as cast cannot fail for delivered
        /// messages, because dispatch only picks listeners whose registered type equals the
        /// message's runtime type.
        /// </summary>
        Guid OnMessage<TMessage>(Action<TMessage> listener) where TMessage : class, IEventMessage
        {
            ListenerItem item = new ListenerItem()
            {
                id = Guid.NewGuid(),
                action = x => listener(x as TMessage),
                messageType = typeof(TMessage)
            };
            lock (ListenerList) ListenerList.Add(item);
            return item.id;
        }

        /// <summary>
        /// An unknown id makes FirstOrDefault return null, and removing null finds nothing, so the
        /// list is left unchanged.
        /// </summary>
        void RemoveHandler(Guid hanlderId)
        {
            lock (ListenerList)
            {
                var item = ListenerList.ToList().FirstOrDefault(p => p.id == hanlderId);
                ListenerList.Remove(item);
            }
        }

        /// <summary>
        /// Listeners run one after another on the calling thread, so an exception from one
        /// propagates to the caller and the remaining listeners are skipped. A listener registered
        /// for a base type or interface never receives a derived message, because the match is on
        /// exact type.
        /// </summary>
        void SendMessage(IEventMessage message)
        {
            if (message == null) return;
            var messageType = message.GetType();
            List<ListenerItem> listeners;
            lock (ListenerList) listeners = ListenerList.Where(p => p.messageType == messageType).ToList();
            listeners.ForEach(p =>
            {
                p.action(message);
            });
        }

        void PostMessage(IEventMessage message)
        {
            if (message == null) return;
            var messageType = message.GetType();
            List<ListenerItem> listeners;
            lock (ListenerList) listeners = ListenerList.Where(p => p.messageType == messageType).ToList();
            listeners.ForEach(p =>
            {
                // Each listener gets its own task and the method returns without waiting; an
                // exception thrown by a listener stays inside its task.
                Task.Factory.StartNew(() => p.action(message));
            });
        }

        internal void CleanListener()
        {
            lock (ListenerList) ListenerList.Clear();
        }

        void RemoveHandler<TMessage>()
        {
            lock (ListenerList) ListenerList.Where(p => p.messageType == typeof(TMessage))
                .ToList()
                .ForEach(p => ListenerList.Remove(p));
        }

        Guid[] GetHandler<TMessage>()
        {
            lock (ListenerList) return ListenerList.Where(p => p.messageType == typeof(TMessage)).Select(p => p.id).ToArray();
        }

        void IEventMessageService.SendMessage(IEventMessage message)
        {
            this.SendMessage(message);
        }

        void IEventMessageService.PostMessage(IEventMessage message)
        {
            this.PostMessage(message);
        }

        Guid IEventMessageService.OnMessage<TMessage>(Action<TMessage> listener)
        {
            return this.OnMessage(listener);
        }

        void IEventMessageService.RemoveHandler(Guid hanlderId)
        {
            this.RemoveHandler(hanlderId);
        }

        void IEventMessageService.RemoveHandler<TMessage>()
        {
            this.RemoveHandler<TMessage>();
        }

        Guid[] IEventMessageService.GetHandler<TMessage>()
        {
            return this.GetHandler<TMessage>();
        }
    }
}
