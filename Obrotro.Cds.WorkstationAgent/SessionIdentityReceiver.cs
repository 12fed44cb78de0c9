using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using Obrotro.Cds.CdsUtilities;

namespace Obrotro.Cds.WorkstationAgent
{
    /// <summary>
    /// Receives the identity of the user of a session for the protocol stacks (WorkerMonitor asks
    /// for one by signalling Global\CTX_SessionIdentity_EVENT). A process in the user's session
    /// connects to the pipe "ObrotroSessionIdentity" and writes its session id as one line; the
    /// receiver takes the identity the system gives for the connected client, hands both to
    /// StackController.StoreSessionUserIdentity, and answers "OK" or "FAILED" on one line.
    /// </summary>
    public class SessionIdentityReceiver : ISessionIdentityReceiver
    {
        public const string PipeName = "ObrotroSessionIdentity";

        private const int WakeTimeoutMs = 5000;

        private readonly IWorkerStateCache m_cache;
        private readonly object m_lock = new object();
        private Thread m_listener;
        private volatile bool m_stopping;

        public SessionIdentityReceiver(IWorkerStateCache cache)
        {
            m_cache = cache;
        }

        /// <summary>
        /// Starts the pipe listener on its own thread; does nothing if it is already listening.
        /// </summary>
        public void StartPipeListening()
        {
            lock (m_lock)
            {
                if (m_listener != null)
                {
                    return;
                }
                m_stopping = false;
                m_listener = new Thread(ListenerBody);
                m_listener.Name = "Session identity receiver";
                m_listener.IsBackground = true;
                m_listener.Start();
            }
        }

        /// <summary>
        /// Ends the listener: it is woken from its wait by a connection of its own and closes the pipe.
        /// </summary>
        public void StopPipeListening()
        {
            Thread listener;
            lock (m_lock)
            {
                listener = m_listener;
                m_listener = null;
            }
            if (listener == null)
            {
                return;
            }
            m_stopping = true;
            try
            {
                using (NamedPipeClientStream wake = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
                {
                    wake.Connect(WakeTimeoutMs);
                }
            }
            catch (Exception e)
            {
                Log.TraceMsg("SessionIdentityReceiver: no listener to wake: {0}", e.Message);
            }
            listener.Join();
        }

        public void Dispose()
        {
            StopPipeListening();
        }

        /// <summary>
        /// One pipe instance serves the clients in turn, disconnecting each after its answer, so
        /// a client that connects meanwhile waits for it.
        /// </summary>
        private void ListenerBody()
        {
            Log.TraceEntryExit("SessionIdentityReceiver: listening on pipe {0}", PipeName);
            try
            {
                using (NamedPipeServerStream pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1))
                {
                    while (!m_stopping)
                    {
                        pipe.WaitForConnection();
                        if (!m_stopping)
                        {
                            try
                            {
                                ReceiveIdentity(pipe);
                            }
                            catch (Exception e)
                            {
                                Log.TraceErr("SessionIdentityReceiver: receiving an identity failed: {0}", e);
                            }
                        }
                        pipe.Disconnect();
                    }
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("SessionIdentityReceiver: the pipe failed: {0}", e);
            }
            Log.TraceEntryExit("SessionIdentityReceiver: stopped listening");
        }

        private void ReceiveIdentity(NamedPipeServerStream pipe)
        {
            StreamReader reader = new StreamReader(pipe);
            StreamWriter writer = new StreamWriter(pipe);
            bool stored = false;
            uint sessionId;
            if (uint.TryParse(reader.ReadLine(), out sessionId))
            {
                WindowsIdentity identity = null;
                pipe.RunAsClient(delegate { identity = WindowsIdentity.GetCurrent(); });
                Log.TraceMsg("SessionIdentityReceiver: session {0} hands over the identity of {1}", sessionId, identity.Name);
                stored = m_cache.StackController.StoreSessionUserIdentity(sessionId, identity);
            }
            writer.WriteLine(stored ? "OK" : "FAILED");
            writer.Flush();
        }
    }
}
