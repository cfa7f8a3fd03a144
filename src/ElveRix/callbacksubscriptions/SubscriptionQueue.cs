using System;
using System.Collections.Generic;
using System.Reflection;
using com.quadaro.commons;

namespace ElveRix.callbacksubscriptions
{
    /// <summary>
    /// Calls an operation of T on every subscribed callback; what is raised while nobody is subscribed waits for pushNotifications
    /// </summary>
    public class SubscriptionQueue<T>
    {
        private readonly MethodInfo operation;
        private readonly Queue<object[]> pending = new Queue<object[]>();

        public SubscriptionQueue(string operation)
        {
            this.operation = typeof(T).GetMethod(operation);
        }

        public void notifyCallbacks(params object[] args)
        {
            lock (pending)
            {
                if (!deliver(args))
                {
                    pending.Enqueue(args);
                }
            }
        }

        /// <summary>
        /// Delivers the queued notifications in order to the subscribers
        /// </summary>
        public void pushNotifications()
        {
            lock (pending)
            {
                while (pending.Count > 0 && deliver(pending.Peek()))
                {
                    pending.Dequeue();
                }
            }
        }

        /// <summary>
        /// Calls the operation on every subscriber; whether one of them received it
        /// </summary>
        private bool deliver(object[] args)
        {
            bool delivered = false;
            foreach (KeyValuePair<string, T> callback in SubscriptionManagerRepository<T>.Instance.Callbacks)
            {
                try
                {
                    lock ((object)callback.Value)
                    {
                        operation.Invoke(callback.Value, args);
                    }
                    delivered = true;
                }
                catch (Exception ex)
                {
                    Log4NetHelper.LogInstance.Warn(string.Format("Dropping the callback of {0}, {1} failed", callback.Key, operation.Name), ex);
                    SubscriptionManagerRepository<T>.Instance.Drop(callback.Key, callback.Value);
                }
            }
            return delivered;
        }
    }
}
