// Stand-in for Obrotro.Portica.Sdk, the contract and data types of the ICA protocol-stack
// service that PorticaStackController drives over a duplex net.pipe channel. That product is
// not on this machine; the types are declared as PorticaStackController uses them.
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Obrotro.Portica.Sdk
{
    /// <summary>The ICA stack service.</summary>
    [ServiceContract(CallbackContract = typeof(IStackControlCallback))]
    public interface IStackControl
    {
        [OperationContract]
        void DisconnectIcaUser();

        [OperationContract]
        void LogoffUser();

        [OperationContract]
        [FaultContract(typeof(SendMessageError))]
        void SendMessage(MessageDetails messageDetails);

        [OperationContract]
        void SetIcaConfig(IcaConfig config);

        [OperationContract]
        bool SetListening(bool listen);

        /// <summary>The stack's configuration as XML in the "Portica.xsd" namespace.</summary>
        [OperationContract]
        string GetCurrentConfiguration();

        [OperationContract]
        void SetPolicyConfigMode(PolicyConfigModeEnum mode);

        [OperationContract]
        IcaStackStateEnum GetCurrentStackState();

        [OperationContract]
        User GetCurrentUser();
    }

    /// <summary>What the ICA stack service calls back on its client.</summary>
    public interface IStackControlCallback
    {
        [OperationContract(IsOneWay = true)]
        void ServiceShutdown();

        [OperationContract(IsOneWay = true)]
        void NotifyNewState(IcaStackStateEnum state);

        [OperationContract(IsOneWay = true)]
        void NotifyUserChanged(User user);

        [OperationContract(IsOneWay = true)]
        void NotifyError(StackControlError errorReason);

        [OperationContract]
        LicensingResult GetLicense(User user, uint clientHardwareId);

        [OperationContract]
        IcaConfig GetIcaPolicyConfig(PolicyArguments policyArgs);

        [OperationContract]
        PrelogonResult PresentPrelogonData(ClientData clientData, Ticket ticket, string launchRef);
    }

    public enum IcaStackStateEnum
    {
        icaStackStateUninitialized,
        icaStackStateIdle,
        icaStackStatePreparing,
        icaStackStateListening,
        icaStackStateConnected,
        icaStackStateActive,
        icaStackStateDisconnected
    }

    public enum PolicyConfigModeEnum
    {
        policyConfigModeNone
    }

    public enum MessageIconType
    {
        None,
        Information,
        Question,
        Warning,
        Error
    }

    [DataContract]
    public class User
    {
        [DataMember] public string Domain { get; set; }
        [DataMember] public string UserName { get; set; }
    }

    [DataContract]
    public class StackControlError
    {
        [DataMember] public string Error { get; set; }
        [DataMember] public string Message { get; set; }
    }

    [DataContract]
    public class LicensingResult
    {
        [DataMember] public bool IsLicensed { get; set; }
    }

    [DataContract]
    public class IcaConfig
    {
        [DataMember] public string Xml { get; set; }
    }

    [DataContract]
    public class PolicyArguments
    {
    }

    [DataContract]
    public class ClientData
    {
        [DataMember] public string ClientIp { get; set; }
        [DataMember] public uint ClientHardwareId { get; set; }
        [DataMember] public string ClientName { get; set; }
    }

    [DataContract]
    public class Ticket
    {
        [DataMember] public string TicketPayload { get; set; }
        [DataMember] public string TicketType { get; set; }
    }

    [DataContract]
    public class PrelogonResult
    {
        public enum TicketingResult
        {
            Invalid,
            Valid,
            IgnoreTicket
        }

        [DataMember] public TicketingResult TicketResult { get; set; }
        [DataMember] public string UserName { get; set; }
        [DataMember] public string DomainName { get; set; }
        [DataMember] public char[] Pass { get; set; }
    }

    [DataContract]
    public class MessageDetails
    {
        [DataMember] public MessageIconType Icon { get; set; }
        [DataMember] public string MessageText { get; set; }
        [DataMember] public string MessageTitle { get; set; }
        [DataMember] public uint Timeout { get; set; }
    }

    [DataContract]
    public class SendMessageError
    {
        public enum ErrorReason
        {
            NotObrotroSessionID
        }

        [DataMember] public ErrorReason Reason { get; set; }
    }
}
