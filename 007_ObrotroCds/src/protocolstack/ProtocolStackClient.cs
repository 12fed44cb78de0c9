namespace Obrotro.Cds.ProtocolStack
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    /// <summary>
    /// The WCF client of a protocol-stack plug-in's IProtocolStack service.
    /// </summary>
    public class ProtocolStackClient : ClientBase<IProtocolStack>, IProtocolStack
    {
        public ProtocolStackClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public void Initialize(string protocolStack)
        {
            Channel.Initialize(protocolStack);
        }

        public void Uninitialize()
        {
            Channel.Uninitialize();
        }

        public ProtocolConnectionDetails PrepareForConnection(string launchToken, TimeSpan timeout)
        {
            return Channel.PrepareForConnection(launchToken, timeout);
        }

        public void CancelPrepareForConnection(string launchToken)
        {
            Channel.CancelPrepareForConnection(launchToken);
        }

        public void Detach(string session, TimeSpan timeout)
        {
            Channel.Detach(session, timeout);
        }

        public void Disconnect(string session, TimeSpan timeout)
        {
            Channel.Disconnect(session, timeout);
        }

        public void LogOff(string session, TimeSpan timeout)
        {
            Channel.LogOff(session, timeout);
        }

        public void SendMessage(string session, string title, string text, string style, TimeSpan timeout)
        {
            Channel.SendMessage(session, title, text, style, timeout);
        }

        public void NotifyDetectedLogOff(int sessionId)
        {
            Channel.NotifyDetectedLogOff(sessionId);
        }

        public MonitorInfoKeyValuePair[] GetSessionMonitoringInfo(string session)
        {
            return Channel.GetSessionMonitoringInfo(session);
        }

        public string GetStackState()
        {
            return Channel.GetStackState();
        }

        public string GetStackName()
        {
            return Channel.GetStackName();
        }

        public string GetStackVersion()
        {
            return Channel.GetStackVersion();
        }

        public int GetActualSessionId()
        {
            return Channel.GetActualSessionId();
        }
    }
}
