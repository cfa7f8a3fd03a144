/*
 * Duplex service for package information keyed by a unique id. Clients register with Subscribe,
 * ask for data through Request or ObtainMissingInformation, and get results, errors or requests
 * for information back through the one-way IPackageInfoCallback operations. Information moves as
 * raw byte arrays.
 */
using System.ServiceModel;

namespace BribeRo.serviceinterfaces.packageinfo
{
    [ServiceContract(CallbackContract = typeof(IPackageInfoCallback))]
    public interface IPackageInfoServer
    {
        [OperationContract]
        void Subscribe(string clientId);

        [OperationContract]
        void Unsubscribe(string clientId);

        [OperationContract]
        byte[] ObtainMissingInformation(string uniqueID, int sessionID);

        [OperationContract]
        bool IsWaitingForRequest();

        [OperationContract]
        void Request(string uniqueID);
    }

    public interface IPackageInfoCallback
    {
        [OperationContract(IsOneWay = true)]
        void ReceivedInfo(string uniqueID, byte[] information);

        [OperationContract(IsOneWay = true)]
        void ReceivedError(string uniqueID, string error);

        [OperationContract(IsOneWay = true)]
        void RequestInfo(string uniqueID);
    }
}
