/*
 * Tests SessionIdentityReceiver over its named pipe, with HandOver acting as the session-side
 * client: it writes a session number as one line and reads one line back. The reply is FAILED
 * before any session exists. It is OK once the StackController reports a user change, and the
 * caller's Windows identity is then stored under that session's impersonation token key. A stop
 * and start keeps the handover working, and after Dispose no listener remains.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using Obrotro.Cds.CdsUtilities.EventLogManagement;
using Obrotro.Cds.StackManager;
using Obrotro.Cds.WorkstationAgent;
using Xunit;

namespace WorkstationAgent.Tests
{
    public class SessionIdentityReceiverTests
    {
        /// <summary>What a process in the user's session does: connect, say its session, read the answer.</summary>
        private static string HandOver(uint sessionId)
        {
            using (var pipe = new NamedPipeClientStream(".", SessionIdentityReceiver.PipeName, PipeDirection.InOut))
            {
                // Connect throws TimeoutException if no server accepts within 2000 ms, which the
                // final assertion relies on.
                pipe.Connect(2000);
                var writer = new StreamWriter(pipe);
                writer.WriteLine(sessionId);
                writer.Flush();
                return new StreamReader(pipe).ReadLine();
            }
        }

        [Fact]
        public void AHandedOverIdentityBecomesTheSessionsImpersonationIdAcrossARestart()
        {
            TestHost.Init();
            using (var cache = new WorkerStateCache(null, null))
            using (var eventLog = new EventLogManager("Identity " + Guid.NewGuid().ToString("N")))
            {
                eventLog.AddEventGroup("BrokeredSessionState");
                cache.EventLogManager = eventLog;
                var stackController = new StackController(cache);
                cache.StackController = stackController;
                var receiver = new SessionIdentityReceiver(cache);

                receiver.StartPipeListening();
                Assert.Equal("FAILED", HandOver(1));

                // UserChanged returns the new session id, from which the cache key is built.
                string sessionId = ((IStackManager)stackController).UserChanged("ICA", string.Empty, "NT AUTHORITY", "NETWORK SERVICE");
                string key = KeyName.SessionProperty(sessionId, KeyName.SessionImpersonationToken);
                Assert.Equal("OK", HandOver(1));
                // Both pipe ends run in this process, so the stored identity matches the current
                // one.
                Assert.Equal(WindowsIdentity.GetCurrent().Name, ((WindowsIdentity)cache.GetData(key)).Name);

                receiver.StopPipeListening();
                receiver.StartPipeListening();
                Assert.Equal("OK", HandOver(1));
                receiver.Dispose();
                Assert.Throws<TimeoutException>(() => HandOver(1));
            }
        }
    }
}
