// Stand-in for the ICA protocol-stack service, a remote-display device that is not on this
// machine. It serves Obrotro.Portica.Sdk's IStackControl, with its callback contract, on the
// address of the agent's NetPipePortICA client endpoint (TCP on loopback, as Mono has no duplex
// named pipes), and answers the agent's calls with the
// state it holds: whether it listens, the session's state and user, the configuration it was
// given and the messages it was asked to show. It decides no licensing.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using Obrotro.Portica.Sdk;

namespace Obrotro.Cds.IcaStackService
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class IcaStackService : IStackControl, IDisposable
    {
        public const string DefaultAddress = "net.tcp://localhost:8082/ObrotroPortIcaStackControl";

        private readonly ServiceHost m_host;
        private readonly List<MessageDetails> m_messages = new List<MessageDetails>();
        private IStackControlCallback m_callback;
        private IcaStackStateEnum m_state = IcaStackStateEnum.icaStackStateIdle;
        private User m_user = new User();

        public IcaStackService(string address)
        {
            m_host = new ServiceHost(this);
            m_host.AddServiceEndpoint(typeof(IStackControl), new NetTcpBinding(SecurityMode.None), address);
            m_host.Open();
        }

        /// <summary>The configuration the agent set last, or null.</summary>
        public IcaConfig Configuration { get; private set; }

        /// <summary>The messages the agent asked the session to show.</summary>
        public IList<MessageDetails> Messages
        {
            get { return m_messages; }
        }

        public IcaStackStateEnum State
        {
            get { return m_state; }
        }

        /// <summary>Whether an agent is connected (it has called the service).</summary>
        public bool HasClient
        {
            get { return m_callback != null; }
        }

        /// <summary>The stack failed; the agent is told.</summary>
        public void ReportError(string error, string message)
        {
            m_callback.NotifyError(new StackControlError { Error = error, Message = message });
        }

        public void DisconnectIcaUser()
        {
            Track();
            SetState(IcaStackStateEnum.icaStackStateDisconnected);
        }

        public void LogoffUser()
        {
            Track();
            m_user = new User();
            m_callback.NotifyUserChanged(m_user);
            SetState(IcaStackStateEnum.icaStackStateIdle);
        }

        public void SendMessage(MessageDetails messageDetails)
        {
            Track();
            if (m_state != IcaStackStateEnum.icaStackStateActive)
            {
                throw new FaultException<SendMessageError>(new SendMessageError { Reason = SendMessageError.ErrorReason.NotObrotroSessionID });
            }
            lock (m_messages)
            {
                m_messages.Add(messageDetails);
            }
        }

        public void SetIcaConfig(IcaConfig config)
        {
            Track();
            Configuration = config;
        }

        public bool SetListening(bool listen)
        {
            Track();
            SetState(listen ? IcaStackStateEnum.icaStackStateListening : IcaStackStateEnum.icaStackStateIdle);
            return true;
        }

        public string GetCurrentConfiguration()
        {
            Track();
            return "<Config xmlns=\"Portica.xsd\"><Client><Address /><Name /></Client></Config>";
        }

        public void SetPolicyConfigMode(PolicyConfigModeEnum mode)
        {
            Track();
        }

        public IcaStackStateEnum GetCurrentStackState()
        {
            Track();
            return m_state;
        }

        public User GetCurrentUser()
        {
            Track();
            return m_user;
        }

        public void Dispose()
        {
            m_host.Close();
        }

        private void Track()
        {
            m_callback = OperationContext.Current.GetCallbackChannel<IStackControlCallback>();
        }

        private void SetState(IcaStackStateEnum state)
        {
            m_state = state;
            if (m_callback != null)
            {
                m_callback.NotifyNewState(state);
            }
        }

        /// <summary>Serves until the process is stopped.</summary>
        public static void Main(string[] args)
        {
            using (new IcaStackService(args.Length > 0 ? args[0] : DefaultAddress))
            {
                Console.WriteLine("ICA stack service stand-in serving at {0}", args.Length > 0 ? args[0] : DefaultAddress);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
