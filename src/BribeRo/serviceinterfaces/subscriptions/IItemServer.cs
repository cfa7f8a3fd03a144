/*
 * Duplex service over subscribed items. Clients register by id, query the current items, a single
 * item by name, store statuses and the version that owns a component, and trigger processing of
 * subscription information. Changes come back through one-way IItemCallback notifications about
 * items and their versions, plus ExpireAllItems.
 */
using System.Collections.Generic;
using System.ServiceModel;
using BribeRo.datacontracts.subscriptions;

namespace BribeRo.serviceinterfaces.subscriptions
{
    [ServiceContract(CallbackContract = typeof(IItemCallback))]
    public interface IItemServer
    {
        [OperationContract]
        void Subscribe(string clientId);

        [OperationContract]
        void Unsubscribe(string clientId);

        [OperationContract]
        List<Item> getCurrentItems();

        [OperationContract]
        Item getItemByName(string name);

        [OperationContract]
        Status[] getAllStatuses();

        [OperationContract]
        void processSubscriptionInformation();

        [OperationContract]
        Status LookupStatus(int statusID);

        [OperationContract]
        bool SubscriptionReceived();

        /// <summary>
        /// Components are identified by name and warehouse type together, the same pair that
        /// CommonUtils.getComponentSignature joins into a key.
        /// </summary>
        [OperationContract]
        bool validateComponent(string Name, int Type);

        [OperationContract]
        Strategy getVersionOfComponent(string Name, int Type);
    }

    public interface IItemCallback
    {
        /// <summary>
        /// Takes no item, unlike every other callback here.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ExpireAllItems();

        [OperationContract(IsOneWay = true)]
        void ItemAdded(Item item);

        [OperationContract(IsOneWay = true)]
        void ItemUpdated(Item item);

        [OperationContract(IsOneWay = true)]
        void ItemRemoved(Item item);

        [OperationContract(IsOneWay = true)]
        void VersionAdded(Item item, Strategy version);

        [OperationContract(IsOneWay = true)]
        void VersionProductUpdating(Item item, Strategy version);

        [OperationContract(IsOneWay = true)]
        void VersionUpdated(Item item, Strategy version);

        [OperationContract(IsOneWay = true)]
        void VersionRemoved(Item item, Strategy version);
    }
}
