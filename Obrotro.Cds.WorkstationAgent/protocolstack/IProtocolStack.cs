namespace obrotro.cds.protocolstack
{
    using System;
    using System.CodeDom.Compiler;
    using System.ServiceModel;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://Obrotro.Cds.ProtocolStack", ConfigurationName="obrotro.cds.protocolstack.IProtocolStack")]
    public interface IProtocolStack
    {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/Initialize", ReplyAction="http://Obrotro.Cds.ProtocolStack/IProtocolStack/InitializeResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Cds.ProtocolStack.ProtocolStackFault), Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/InitializeProtocolStackFaultFault", Name="ProtocolStackFault")]
        void Initialize(string protocolStack);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/Uninitialize", ReplyAction="http://Obrotro.Cds.ProtocolStack/IProtocolStack/UninitializeResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Cds.ProtocolStack.ProtocolStackFault), Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/UninitializeProtocolStackFaultFault", Name="ProtocolStackFault")]
        void Uninitialize();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/PrepareForConnection", ReplyAction="http://Obrotro.Cds.ProtocolStack/IProtocolStack/PrepareForConnectionResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Cds.ProtocolStack.ProtocolStackFault), Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/PrepareForConnectionProtocolStackFaul" +
            "tFault", Name="ProtocolStackFault")]
        Obrotro.Cds.ProtocolStack.ProtocolConnectionDetails PrepareForConnection(string launchToken, System.TimeSpan timeout);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/CancelPrepareForConnection", ReplyAction="http://Obrotro.Cds.ProtocolStack/IProtocolStack/CancelPrepareForConnectionResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Cds.ProtocolStack.ProtocolStackFault), Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/CancelPrepareForConnectionPr" +
            "otocolStackFaultFault", Name="ProtocolStackFault")]
        void CancelPrepareForConnection(string launchToken);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/Detach", ReplyAction="http://Obrotro.Cds.ProtocolStack/IProtocolStack/DetachResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Cds.ProtocolStack.ProtocolStackFault), Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/DetachProtocolStackFaultFault", Name="ProtocolStackFault")]
        void Detach(string session, System.TimeSpan timeout);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/Disconnect", ReplyAction="http://Obrotro.Cds.ProtocolStack/IProtocolStack/DisconnectResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Cds.ProtocolStack.ProtocolStackFault), Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/DisconnectProtocolStackFaultF" +
            "ault", Name="ProtocolStackFault")]
        void Disconnect(string session, System.TimeSpan timeout);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/LogOff", ReplyAction="http://Obrotro.Cds.ProtocolStack/IProtocolStack/LogOffResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Cds.ProtocolStack.ProtocolStackFault), Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/LogOffProtocolStackFaultFault" +
            "", Name="ProtocolStackFault")]
        void LogOff(string session, System.TimeSpan timeout);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/SendMessage", ReplyAction="http://Obrotro.Cds.ProtocolStack/IProtocolStack/SendMessageResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Cds.ProtocolStack.ProtocolStackFault), Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/SendMessageProtocolStackFaultF" +
            "ault", Name="ProtocolStackFault")]
        void SendMessage(string session, string title, string text, string style, System.TimeSpan timeout);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/NotifyDetectedLogOff", ReplyAction="http://Obrotro.Cds.ProtocolStack/IProtocolStack/NotifyDetectedLogOffResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Cds.ProtocolStack.ProtocolStackFault), Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/NotifyDetectedLogOffProtoco" +
            "lStackFaultFault", Name="ProtocolStackFault")]
        void NotifyDetectedLogOff(int sessionId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/GetSessionMonitoringInfo", ReplyAction="http://Obrotro.Cds.ProtocolStack/IProtocolStack/GetSessionMonitoringInfoResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Cds.ProtocolStack.ProtocolStackFault), Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/GetSessionMonitoringInfoProto" +
            "colStackFaultFault", Name="ProtocolStackFault")]
        Obrotro.Cds.ProtocolStack.MonitorInfoKeyValuePair[] GetSessionMonitoringInfo(string session);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/GetStackState", ReplyAction="http://Obrotro.Cds.ProtocolStack/IProtocolStack/GetStackStateResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Cds.ProtocolStack.ProtocolStackFault), Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/GetStackStateProtocolStackFaultF" +
            "ault", Name="ProtocolStackFault")]
        string GetStackState();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/GetStackName", ReplyAction="http://Obrotro.Cds.ProtocolStack/IProtocolStack/GetStackNameResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Cds.ProtocolStack.ProtocolStackFault), Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/GetStackNameProtocolStackFault" +
            "Fault", Name="ProtocolStackFault")]
        string GetStackName();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/GetStackVersion", ReplyAction="http://Obrotro.Cds.ProtocolStack/IProtocolStack/GetStackVersionResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Cds.ProtocolStack.ProtocolStackFault), Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/GetStackVersionProtocolStackF" +
            "aultFault", Name="ProtocolStackFault")]
        string GetStackVersion();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/GetActualSessionId", ReplyAction="http://Obrotro.Cds.ProtocolStack/IProtocolStack/GetActualSessionIdResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(Obrotro.Cds.ProtocolStack.ProtocolStackFault), Action="http://Obrotro.Cds.ProtocolStack/IProtocolStack/GetActualSessionIdProtocol" +
            "StackFaultFault", Name="ProtocolStackFault")]
        int GetActualSessionId();
    }
}
