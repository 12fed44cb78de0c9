using System;
using System.ServiceModel;

namespace Obrotro.Cds.ProtocolStack {
    /// <summary>
    /// EncryptAndSign makes the binding protect every message, so a binding that cannot sign and
    /// encrypt will fail when the service opens.
    /// </summary>
    [ServiceContract(
        Namespace = Constants.PROTOCOL_NAMESPACE,
        SessionMode = SessionMode.Allowed,
        ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign
        )]
    public interface IProtocolStack {
        /// <summary>
        /// Every operation may return a ProtocolStackFault; callers should handle FaultException of
        /// that type alongside communication errors.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ProtocolStackFault))]
        void Initialize(String protocolStack);

        [OperationContract]
        [FaultContract(typeof(ProtocolStackFault))]
        void Uninitialize();

        /// <summary>
        /// A method to set up the terminal session.
        /// </summary>
        /// <param name="launchToken">Launch token is used to uniquely identify a connection request.</param>
        /// <param name="timeout">Timeout value for method completion.</param>
        /// <returns>Returns protocol connection details.</returns>
        [OperationContract]
        [FaultContract(typeof(ProtocolStackFault))]
        ProtocolConnectionDetails PrepareForConnection(String launchToken, TimeSpan timeout);

        /// <summary>
        /// A method to cancel the terminal session preparation.
        /// </summary>
        /// <param name="launchToken">Launch token is used to uniquely identify the connection request which needs to be cancelled.</param>
        [OperationContract]
        [FaultContract(typeof(ProtocolStackFault))]
        void CancelPrepareForConnection(String launchToken);

        /// <summary>
        /// Detach, Disconnect, LogOff and SendMessage identify the session by string, while
        /// NotifyDetectedLogOff takes a numeric id.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ProtocolStackFault))]
        void Detach(String session, TimeSpan timeout);

        [OperationContract]
        [FaultContract(typeof(ProtocolStackFault))]
        void Disconnect(String session, TimeSpan timeout);

        [OperationContract]
        [FaultContract(typeof(ProtocolStackFault))]
        void LogOff(string session, TimeSpan timeout);

        [OperationContract]
        [FaultContract(typeof(ProtocolStackFault))]
        void SendMessage(String session, String title, String text, String style, TimeSpan timeout);

        /// <summary>
        /// Takes no timeout, unlike the other session operations, so it relies on the binding's own
        /// send timeout.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ProtocolStackFault))]
        void NotifyDetectedLogOff(int sessionId);

        /// <summary>
        /// A method to get the monitoring infomation of the terminal session
        /// </summary>
        /// <param name="session">A string used to identify the terminal session.</param>
        /// <returns>Returns Session monitoring information.</returns>
        [OperationContract]
        [FaultContract(typeof(ProtocolStackFault))]
        MonitorInfoKeyValuePair[] GetSessionMonitoringInfo(String session);

        /// <summary>
        /// State, name and version come back as free-form strings; the contract does not restrict
        /// their values.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ProtocolStackFault))]
        String GetStackState();

        [OperationContract]
        [FaultContract(typeof(ProtocolStackFault))]
        String GetStackName();

        [OperationContract]
        [FaultContract(typeof(ProtocolStackFault))]
        String GetStackVersion();

        /// <summary>
        /// Returns a numeric session id, the same form NotifyDetectedLogOff accepts.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ProtocolStackFault))]
        int GetActualSessionId();
    }
}
