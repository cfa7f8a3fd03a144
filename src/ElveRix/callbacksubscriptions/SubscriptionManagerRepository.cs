/*
 * Keeps one shared map per callback contract type T, from client id to that client's callback
 * channel. Subscribe stores the current caller's channel, Unsubscribe removes it, senders take
 * snapshots through Callbacks, and Drop removes failed channels. Every access to the map happens
 * under a lock on it.
 */
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace ElveRix.callbacksubscriptions
{
    /// <summary>
    /// The callback channels of the clients subscribed to the callbacks of T
    /// </summary>
    public class SubscriptionManagerRepository<T>
    {
        private static readonly SubscriptionManagerRepository<T> m_Instance = new SubscriptionManagerRepository<T>();
        private readonly Dictionary<string, T> callbacks = new Dictionary<string, T>();

        public static SubscriptionManagerRepository<T> Instance
        {
            get { return m_Instance; }
        }

        public void Subscribe(string clientId)
        {
            // OperationContext.Current is set only during a service call, so Subscribe must be
            // invoked from within one; subscribing again under the same id replaces the earlier
            // channel.
            T callback = OperationContext.Current.GetCallbackChannel<T>();
            lock (callbacks)
            {
                callbacks[clientId] = callback;
            }
        }

        public void Unsubscribe(string clientId)
        {
            lock (callbacks)
            {
                callbacks.Remove(clientId);
            }
        }

        internal List<KeyValuePair<string, T>> Callbacks
        {
            get
            {
                lock (callbacks)
                {
                    // A copy is returned so callers can iterate and call out without holding the
                    // lock while other clients subscribe or are dropped.
                    return callbacks.ToList();
                }
            }
        }

        /// <summary>
        /// Drops the client's callback unless it has subscribed again since
        /// </summary>
        internal void Drop(string clientId, T callback)
        {
            lock (callbacks)
            {
                T current;
                if (callbacks.TryGetValue(clientId, out current) && ReferenceEquals(current, callback))
                {
                    callbacks.Remove(clientId);
                }
            }
        }
    }
}
