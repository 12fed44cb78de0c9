namespace Obrotro.Cds.Protocol.Controller
{
    using System;
    using System.CodeDom.Compiler;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Capability", Namespace="http://schemas.obrotro.com/CBP")]
    public enum Capability
    {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DesktopDelivery = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IcaProtocol = 1,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ConnectionProtocol", Namespace="http://schemas.obrotro.com/CBP")]
    public enum ConnectionProtocol
    {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Ica = 0,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="DeregisterReason", Namespace="http://schemas.obrotro.com/CBP")]
    public enum DeregisterReason
    {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Shutdown = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Suspending = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Failback = 2,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ErrorType", Namespace="http://schemas.obrotro.com/CBP")]
    public enum ErrorType
    {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InvalidArgument = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CallbackCommunicationError = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MissingMachineADValue = 2,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="RegisterReason", Namespace="http://schemas.obrotro.com/CBP")]
    public enum RegisterReason
    {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Startup = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Redirected = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Failover = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DataChanged = 3,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ValidateResult", Namespace="http://schemas.obrotro.com/CBP")]
    public enum ValidateResult
    {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Allow = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Deny = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unlicensed = 2,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://schemas.obrotro.com/CBP", ConfigurationName="Obrotro.Cds.Protocol.Controller.IDynamicDataSink")]
    public interface IDynamicDataSink
    {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.obrotro.com/CBP/IDynamicDataSink/Notify", ReplyAction="http://schemas.obrotro.com/CBP/IDynamicDataSink/NotifyResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Cds.Protocol.Controller.Fault), Action="http://schemas.obrotro.com/CBP/IDynamicDataSink/NotifyFaultFault", Name="Fault")]
        Obrotro.Cds.Protocol.Controller.NotifyReply Notify(Obrotro.Cds.Protocol.Controller.NotifyRequest request);
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://schemas.obrotro.com/CBP", ConfigurationName="Obrotro.Cds.Protocol.Controller.IRegistrar")]
    public interface IRegistrar
    {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.obrotro.com/CBP/IRegistrar/Probe", ReplyAction="http://schemas.obrotro.com/CBP/IRegistrar/ProbeResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Cds.Protocol.Controller.Fault), Action="http://schemas.obrotro.com/CBP/IRegistrar/ProbeFaultFault", Name="Fault")]
        Obrotro.Cds.Protocol.Controller.Reply Probe(Obrotro.Cds.Protocol.Controller.RegisterRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.obrotro.com/CBP/IRegistrar/Register", ReplyAction="http://schemas.obrotro.com/CBP/IRegistrar/RegisterResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Cds.Protocol.Controller.Fault), Action="http://schemas.obrotro.com/CBP/IRegistrar/RegisterFaultFault", Name="Fault")]
        Obrotro.Cds.Protocol.Controller.Reply Register(Obrotro.Cds.Protocol.Controller.RegisterRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.obrotro.com/CBP/IRegistrar/Ping", ReplyAction="http://schemas.obrotro.com/CBP/IRegistrar/PingResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Cds.Protocol.Controller.Fault), Action="http://schemas.obrotro.com/CBP/IRegistrar/PingFaultFault", Name="Fault")]
        Obrotro.Cds.Protocol.Controller.Reply Ping(string id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.obrotro.com/CBP/IRegistrar/Deregister", ReplyAction="http://schemas.obrotro.com/CBP/IRegistrar/DeregisterResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Cds.Protocol.Controller.Fault), Action="http://schemas.obrotro.com/CBP/IRegistrar/DeregisterFaultFault", Name="Fault")]
        void Deregister(Obrotro.Cds.Protocol.Controller.DeregisterRequest request);
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://schemas.obrotro.com/CBP", ConfigurationName="Obrotro.Cds.Protocol.Controller.ITicketing")]
    public interface ITicketing
    {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://schemas.obrotro.com/CBP/ITicketing/Validate", ReplyAction="http://schemas.obrotro.com/CBP/ITicketing/ValidateResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Cds.Protocol.Controller.Fault), Action="http://schemas.obrotro.com/CBP/ITicketing/ValidateFaultFault", Name="Fault")]
        Obrotro.Cds.Protocol.Controller.ValidateReply Validate(Obrotro.Cds.Protocol.Controller.ValidateRequest request);
    }
}
