using System;
using System.Collections.Generic;
using System.ServiceModel;

using BribeRo.serviceinterfaces.subscriptions;
using BribeRo.datacontracts.subscriptions;
using BribeRo.serviceinterfaces;
using ElveRix.callbacksubscriptions;

namespace ElveRix.subscriptions
{
    /// <summary>
    /// One instance serves every client. Reentrant lets the instance take other calls while it
    /// calls out to a client's callback. Every method hands off to ItemSingleton, so this class
    /// keeps no state of its own.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class ItemServer : IItemServer
    {
        /// <summary>
        /// Kept parameterless because WCF builds the single instance with it when the host is not
        /// given one.
        /// </summary>
        public ItemServer()
        {
        }


        public void Subscribe(string clientId)
        {
            SubscriptionManagerRepository<IItemCallback>.Instance.Subscribe(clientId);

            // Runs after the client is registered. Swapping the two lines would push before this
            // client is in the subscriber list.
            ItemSingleton.Instance.pushNotifications();
        }

        public void Unsubscribe(string clientId)
        {
            SubscriptionManagerRepository<IItemCallback>.Instance.Unsubscribe(clientId);
        }

        public List<Item> getCurrentItems()
        {
            return ItemSingleton.Instance.getCurrentItems();
        }

        public Item getItemByName(string name)
        {
            return ItemSingleton.Instance.getItemByName(name);
        }

        public Status[] getAllStatuses()
        {
            return ItemSingleton.Instance.getAllStatuses();
        }

        public void processSubscriptionInformation()
        {
            ItemSingleton.Instance.processSubscriptionInformation();
        }

        public Status LookupStatus(int statusID)
        {
            return ItemSingleton.Instance.LookupStatus(statusID);
        }

        public bool SubscriptionReceived()
        {
            return ItemSingleton.Instance.SubscriptionReceived();
        }

        /// <summary>
        /// Validate a component - reject if the latest component is not available.
        /// </summary>
        /// <param name="Name">Name of the component, i.e. study name, strategy name, etc.</param>
        /// <param name="Type">Type of component, i.e. indicator, strategy, etc.</param>
        /// <returns>returns true if component is valid, or false otherwise.</returns>
        public bool validateComponent(String Name, int Type)
        {
            return ItemSingleton.Instance.validateComponent(Name, Type);
        }

        /// <summary>
        /// Gets a specified component - return a structure with version number and BuildNotdifier
        /// </summary>
        /// <param name="Name">Name of the component, i.e. study name, strategy name, etc.</param>
        /// <param name="Type">Type of component, i.e. indicator, strategy, etc.</param>
        /// <returns>returns matching Strategy contract</returns>
        public Strategy getVersionOfComponent(String Name, int Type)
        {
            return ItemSingleton.Instance.getVersionOfComponent(Name, Type);
        }
    }
}
