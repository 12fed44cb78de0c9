namespace Obrotro.Cds.ProtocolStack
{
    using System;
    using System.IO;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Threading;

    /// <summary>
    /// The WCF client of a protocol-stack plug-in's IProtocolStack service.
    /// </summary>
    public class ProtocolStackClient : ClientBase<IProtocolStack>, IProtocolStack
    {
        public ProtocolStackClient(Binding binding, EndpointAddress remoteAddress)
            : base(ForThisRuntime(binding), remoteAddress)
        {
        }

        /// <summary>
        /// Mono makes a new pipe connection for each call, and one made just as the stack's pipe
        /// listener moves on to its next connection is reset before the call is sent; such a call
        /// is tried again. Elsewhere each call is made once.
        /// </summary>
        private T Call<T>(Func<IProtocolStack, T> call)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return call(Channel);
                }
                catch (IOException) when (OnMono && attempt < 3)
                {
                    Thread.Sleep(50);
                }
            }
        }

        private static bool OnMono
        {
            get { return Type.GetType("Mono.Runtime") != null; }
        }

        /// <summary>
        /// Mono's named-pipe client cannot build the buffered (duplex session) channel this
        /// contract would use; there the pipe binding is used with streamed transfer, which it
        /// builds as a request channel. Elsewhere the binding is used as given.
        /// </summary>
        private static Binding ForThisRuntime(Binding binding)
        {
            NetNamedPipeBinding pipe = binding as NetNamedPipeBinding;
            if (pipe != null && OnMono)
            {
                pipe.TransferMode = TransferMode.Streamed;
            }
            return binding;
        }

        public void Initialize(string protocolStack)
        {
            Call(channel => { channel.Initialize(protocolStack); return true; });
        }

        public void Uninitialize()
        {
            Call(channel => { channel.Uninitialize(); return true; });
        }

        public ProtocolConnectionDetails PrepareForConnection(string launchToken, TimeSpan timeout)
        {
            return Call(channel => channel.PrepareForConnection(launchToken, timeout));
        }

        public void CancelPrepareForConnection(string launchToken)
        {
            Call(channel => { channel.CancelPrepareForConnection(launchToken); return true; });
        }

        public void Detach(string session, TimeSpan timeout)
        {
            Call(channel => { channel.Detach(session, timeout); return true; });
        }

        public void Disconnect(string session, TimeSpan timeout)
        {
            Call(channel => { channel.Disconnect(session, timeout); return true; });
        }

        public void LogOff(string session, TimeSpan timeout)
        {
            Call(channel => { channel.LogOff(session, timeout); return true; });
        }

        public void SendMessage(string session, string title, string text, string style, TimeSpan timeout)
        {
            Call(channel => { channel.SendMessage(session, title, text, style, timeout); return true; });
        }

        public void NotifyDetectedLogOff(int sessionId)
        {
            Call(channel => { channel.NotifyDetectedLogOff(sessionId); return true; });
        }

        public MonitorInfoKeyValuePair[] GetSessionMonitoringInfo(string session)
        {
            return Call(channel => channel.GetSessionMonitoringInfo(session));
        }

        public string GetStackState()
        {
            return Call(channel => channel.GetStackState());
        }

        public string GetStackName()
        {
            return Call(channel => channel.GetStackName());
        }

        public string GetStackVersion()
        {
            return Call(channel => channel.GetStackVersion());
        }

        public int GetActualSessionId()
        {
            return Call(channel => channel.GetActualSessionId());
        }
    }
}
