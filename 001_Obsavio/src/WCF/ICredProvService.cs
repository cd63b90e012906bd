using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;

namespace Obsavio.WCF
{
    /// <summary>
    /// The local service's duplex contract; the service answers through ICredProvServiceCallback.
    /// </summary>
    [ServiceContract(Namespace = WcfDefs.NAMESPACE, CallbackContract = typeof(ICredProvServiceCallback))]
    internal interface ICredProvService
    {
        [OperationContract]
        Task<CredProvData[]> GetInRangeData();

        [OperationContract(IsOneWay = true)]
        void OpenServiceCallbacks();

        [OperationContract(IsOneWay = true)]
        void ShutdownServiceCallbacks();

        [OperationContract(IsOneWay = true)]
        void SendException(string source, Exception exception);
    }

    internal interface ICredProvServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void UpdateInRange(IEnumerable<CredProvData> inRangeData);
    }

    /// <summary>
    /// Marks a class that takes calls from the service.
    /// </summary>
    internal interface IIpcServiceCallback
    {
    }
}
