// Stand-in for the RDP protocol-stack plug-in (RdpPlugIn.dll), a remote-display device that is
// not on this machine. ProtocolStart hosts the IProtocolStack contract at the address it is given
// and reports to the agent's IStackManager at the other address, in the plainest form: a listening
// state, connection details with its port, and the session state changes it is told about.
// It decides no licensing.
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using Obrotro.Cds.ProtocolStack;
using Obrotro.Cds.StackManager;

namespace Obrotro.Cds.RdpPlugIn
{
    public static class RdpPlugIn
    {
        /// <summary>
        /// Starts the stack: called by the agent with its stack-manager address and the address
        /// the stack is to serve.
        /// </summary>
        public static bool ProtocolStart(string stackManagerAddress, string protocolAddress)
        {
            RdpStack.Start(stackManagerAddress, protocolAddress);
            return true;
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class RdpStack : IProtocolStack
    {
        public const int Port = 3389;

        private readonly ServiceHost m_host;
        private readonly ChannelFactory<IStackManager> m_managerFactory;
        private readonly IStackManager m_manager;
        private readonly List<string> m_messages = new List<string>();
        private string m_token = "RDP";
        private string m_stackState = "NotListening";
        private string m_sessionId = string.Empty;
        private string m_clientName = string.Empty;
        private string m_sessionState = "Available";

        private RdpStack(string stackManagerAddress, string protocolAddress)
        {
            // Streamed transfer: Mono's named-pipe clients build no buffered channel.
            NetNamedPipeBinding binding = new NetNamedPipeBinding { TransferMode = TransferMode.Streamed };
            m_managerFactory = new ChannelFactory<IStackManager>(binding, stackManagerAddress);
            m_manager = m_managerFactory.CreateChannel();
            m_host = new ServiceHost(this);
            m_host.AddServiceEndpoint(typeof(IProtocolStack), binding, protocolAddress);
            m_host.Open();
        }

        /// <summary>The stack the agent started last, or null once it is uninitialized.</summary>
        public static RdpStack Current { get; private set; }

        /// <summary>The messages sent to the session, as "title: text".</summary>
        public IList<string> Messages
        {
            get { return m_messages; }
        }

        internal static void Start(string stackManagerAddress, string protocolAddress)
        {
            if (Current != null)
            {
                Current.Uninitialize();
            }
            Current = new RdpStack(stackManagerAddress, protocolAddress);
        }

        /// <summary>
        /// A client's session changed state (a ProtocolSessionState name); the agent is told, and
        /// of the user when one is given.
        /// </summary>
        public void ReportSession(string state, string domain, string user, string clientName)
        {
            m_clientName = clientName;
            m_sessionState = state;
            m_sessionId = Tell(manager => manager.SessionStateChanged(m_token, m_sessionId, state));
            if (user != null)
            {
                m_sessionId = Tell(manager => manager.UserChanged(m_token, m_sessionId, domain, user));
            }
            SetStackState(state == "PreparingNewSession" ? "Listening" : "NotListening");
        }

        /// <summary>A connecting client presents its ticket; the agent answers whether it may log on.</summary>
        public ValidationResult ValidateClient(string ticket, string launchRef)
        {
            ClientDetails client = new ClientDetails { ClientAddress = "127.0.0.1", ClientHardwareID = "00001234", ClientName = m_clientName, LaunchRef = launchRef, Ticket = ticket, TicketType = "Launch" };
            return Tell(manager => manager.ValidateConnection(m_token, new ProtocolSession { Id = m_sessionId }, null, client));
        }

        /// <summary>The stack asks the agent for the session's licence.</summary>
        public bool RequestLicense()
        {
            return Tell(manager => manager.LicenseRequest(m_token, m_sessionId));
        }

        /// <summary>The stack failed; the agent is told.</summary>
        public void ReportError(string reason, string message)
        {
            Tell(manager => { manager.StackErrorOccurred(m_token, m_sessionId, reason, message); return true; });
        }

        public void Initialize(string protocolStack)
        {
            m_token = protocolStack;
            SetStackState("NotListening");
        }

        public void Uninitialize()
        {
            SetStackState("Unavailable");
            m_host.Close();
            m_managerFactory.Close();
            if (Current == this)
            {
                Current = null;
            }
        }

        public ProtocolConnectionDetails PrepareForConnection(string launchToken, TimeSpan timeout)
        {
            SetStackState("Listening");
            ProtocolIPPortDetails address = new ProtocolIPPortDetails();
            address.IPAddress = "127.0.0.1";
            address.IPAddressType = "DottedQuad";
            address.Ports = new[] { Port };
            ProtocolConnectionDetails details = new ProtocolConnectionDetails();
            details.Token = launchToken;
            details.IPDetails = new[] { address };
            return details;
        }

        public void CancelPrepareForConnection(string launchToken)
        {
            SetStackState("NotListening");
        }

        public void Detach(string session, TimeSpan timeout)
        {
            Disconnect(session, timeout);
        }

        public void Disconnect(string session, TimeSpan timeout)
        {
            ReportSession("Disconnected", null, null, m_clientName);
        }

        public void LogOff(string session, TimeSpan timeout)
        {
            ReportSession("Available", null, null, string.Empty);
        }

        public void SendMessage(string session, string title, string text, string style, TimeSpan timeout)
        {
            if (m_sessionState != "Active")
            {
                throw new FaultException<ProtocolStackFault>(new ProtocolStackFault { Message = "No active session", Reason = m_sessionState });
            }
            lock (m_messages)
            {
                m_messages.Add(title + ": " + text);
            }
        }

        public void NotifyDetectedLogOff(int sessionId)
        {
        }

        public MonitorInfoKeyValuePair[] GetSessionMonitoringInfo(string session)
        {
            MonitorInfoKeyValuePair name = new MonitorInfoKeyValuePair();
            name.Key = "Client.Name";
            name.Value = m_clientName;
            return new[] { name };
        }

        public string GetStackState()
        {
            return m_stackState;
        }

        public string GetStackName()
        {
            return "RDP";
        }

        public string GetStackVersion()
        {
            return "1.0";
        }

        public int GetActualSessionId()
        {
            return string.IsNullOrEmpty(m_sessionId) ? 0 : 1;
        }

        /// <summary>
        /// Mono makes a new pipe connection for each call, and one made just as the agent's pipe
        /// listener moves on to its next connection is reset before the call is sent; such a call
        /// is tried again.
        /// </summary>
        private T Tell<T>(Func<IStackManager, T> call)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return call(m_manager);
                }
                catch (IOException) when (attempt < 3)
                {
                    System.Threading.Thread.Sleep(50);
                }
            }
        }

        private void SetStackState(string state)
        {
            m_stackState = state;
            Tell(manager => { manager.StackStateChanged(m_token, m_sessionId, state); return true; });
        }
    }
}
