/*
 * Routes messages by the exact static type T to the subscriber/handler pairs stored for that type.
 * Send copies the handler list under the lock and calls the handlers outside it. Handlers can
 * therefore call Receive or UnRegister without blocking, and such changes take effect only from
 * the next Send. UnRegister drops, by reference, every handler that a subscriber has registered
 * for T.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Messaging
{
    /// <summary>
    /// Publish and subscribe by message type: Send hands a message to every handler received for its type.
    /// </summary>
    public static class MessageBus
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<Type, List<KeyValuePair<object, Delegate>>> Handlers =
            new Dictionary<Type, List<KeyValuePair<object, Delegate>>>();

        public static void Send<T>(T message)
        {
            List<KeyValuePair<object, Delegate>> handlers;
            lock (Sync)
            {
                // With no handlers registered for T, the message is dropped silently.
                if (!Handlers.TryGetValue(typeof(T), out handlers)) return;
                handlers = handlers.ToList();
            }
            foreach (var handler in handlers)
                ((Action<T>)handler.Value)(message);
        }

        public static void Receive<T>(object subscriber, Action<T> handler)
        {
            lock (Sync)
            {
                List<KeyValuePair<object, Delegate>> handlers;
                if (!Handlers.TryGetValue(typeof(T), out handlers))
                    Handlers[typeof(T)] = handlers = new List<KeyValuePair<object, Delegate>>();
                // No duplicate check: a subscriber that registers twice is called twice per
                // message.
                handlers.Add(new KeyValuePair<object, Delegate>(subscriber, handler));
            }
        }

        public static void UnRegister<T>(object subscriber)
        {
            lock (Sync)
            {
                List<KeyValuePair<object, Delegate>> handlers;
                if (Handlers.TryGetValue(typeof(T), out handlers))
                    handlers.RemoveAll(h => ReferenceEquals(h.Key, subscriber));
            }
        }
    }
}
