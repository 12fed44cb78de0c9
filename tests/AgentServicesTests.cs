using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using Obrotro.Cds.Protocol;
using Obrotro.Cds.Protocol.Worker;
using Obrotro.Cds.ProtocolStack;
using Obrotro.Cds.RdpPlugIn;
using Obrotro.Cds.WorkstationAgent;
using Xunit;
using ControllerNotify = Obrotro.Cds.Protocol.Controller.NotifyRequest;
using ControllerValidate = Obrotro.Cds.Protocol.Controller.ValidateRequest;
using ValidateResult = Obrotro.Cds.Protocol.Controller.ValidateResult;

namespace WorkstationAgent.Tests
{
    /// <summary>
    /// The four services the controller calls, and the protocol stacks behind them, through the
    /// hosts AgentService opens, with a client like the controller's and the controller and stack
    /// stand-ins. The tests run in the order written.
    /// </summary>
    [TestCaseOrderer("WorkstationAgent.Tests.DeclarationOrder", "WorkstationAgent.Tests")]
    public class AgentServicesTests : IClassFixture<AgentHarness>
    {
        private readonly AgentHarness agent;

        public AgentServicesTests(AgentHarness agent)
        {
            this.agent = agent;
        }

        private static IList<ServiceReference> ControllerService(string contract)
        {
            return new List<ServiceReference>
            {
                new ServiceReference
                {
                    Endpoints = new List<EndpointReference>
                    {
                        new EndpointReference
                        {
                            Address = AgentHarness.ControllerAddress + "/" + contract,
                            Binding = "BasicHttpBinding_" + contract,
                            Contract = "Obrotro.Cds.Protocol.Controller." + contract,
                        },
                    },
                },
            };
        }

        /// <summary>Prepares a launch once an earlier test's launch has expired.</summary>
        private static PrepareReply Prepare(string token, int timeoutMs, string protocol)
        {
            ILaunch launch = AgentHarness.Client<ILaunch>("ILaunch");
            var request = new PrepareRequest { LaunchToken = token, BrokeringToken = "broker-" + token, Timeout = timeoutMs, TicketServices = ControllerService("ITicketing"), Protocol = protocol };
            PrepareReply reply = launch.PrepareSession(request);
            // While an earlier launch still holds the worker, the reply is Overloaded. Retrying
            // every 500 ms up to 60 times gives that launch about 30 seconds to lapse. Any other
            // result returns at once.
            for (int i = 0; i < 60 && reply.Result == PrepareResult.Overloaded; i++)
            {
                Thread.Sleep(500);
                reply = launch.PrepareSession(request);
            }
            return reply;
        }

        /// <summary>A client logs on to the RDP stack; the session's id once it is active.</summary>
        private string LogOn()
        {
            RdpStack.Current.ReportSession("Active", "NT AUTHORITY", "NETWORK SERVICE", "client-1");
            return agent.Cache.QueryData("Session.*.State").Where(p => Equals(p.Value, WorkerSessionState.Active)).Select(p => p.Key.Split('.')[1]).Single();
        }

        [Fact]
        public void ALaunchGetsTheStacksAddressesAndASecondLaunchIsOverloaded()
        {
            // The 2000 ms timeout lets this launch lapse before later tests prepare again.
            PrepareReply reply = Prepare("launch-a", 2000, null);

            Assert.Equal(PrepareResult.Success, reply.Result);
            Assert.NotEmpty(reply.Addresses);
            Assert.All(reply.Addresses, address =>
            {
                // Each returned address must carry exactly the one port 1494, as a dotted-quad
                // address.
                Assert.Equal(new[] { 1494 }, address.Ports);
                Assert.Equal(AddressType.DottedQuad, address.AddressType);
            });
            var other = new PrepareRequest { LaunchToken = "launch-b", BrokeringToken = "broker-b", Timeout = 2000 };
            // A different token while launch-a is still pending is refused with Overloaded.
            Assert.Equal(PrepareResult.Overloaded, AgentHarness.Client<ILaunch>("ILaunch").PrepareSession(other).Result);
        }

        [Fact]
        public void TheControllersTicketAnswerReachesTheStack()
        {
            agent.Cache.SetData("Workstation.StateValues.DesktopId", "S-1-5-21-1000-2000-3000-1104");
            // The worker id set here must come back in the ValidateRequest that the controller
            // receives.
            agent.Cache.ServerConnectionWorkerId = "worker-1";
            // Prepare waits out launch-a from the first test before this returns Success.
            Assert.Equal(PrepareResult.Success, Prepare("launch-v", 5000, "RDP").Result);
            LogOn();
            try
            {
                Assert.Equal("Unlicensed", RdpStack.Current.ValidateClient("ticket-1", "ref-1").ValidateResult);
                Assert.False(RdpStack.Current.RequestLicense());
                // Last() picks the ValidateRequest for ticket-1. It carries the ticket data, the
                // worker id set above and this launch's token.
                ControllerValidate validate = agent.Controller.ReceivedRequests.OfType<ControllerValidate>().Last();
                Assert.Equal("ticket-1", validate.Ticket.Data);
                Assert.Equal("worker-1", validate.WorkerId);
                Assert.Equal("launch-v", validate.LaunchToken);

                agent.Controller.SetValidateResult(ValidateResult.Allow);
                Assert.Equal("Allow", RdpStack.Current.ValidateClient("ticket-2", "ref-1").ValidateResult);
                // After an Allow answer, the stack's licence request succeeds.
                Assert.True(RdpStack.Current.RequestLicense());

                agent.Controller.SetValidateResult(ValidateResult.Deny);
                Assert.Equal("Deny", RdpStack.Current.ValidateClient("ticket-3", "ref-1").ValidateResult);
                // After a Deny, a new launch still succeeds, with Prepare retrying while launch-v
                // is pending.
                Assert.Equal(PrepareResult.Success, Prepare("launch-w", 2000, "RDP").Result);
            }
            finally
            {
                // Restores the controller's default answer and returns the stack to Available, so
                // later tests start with Unlicensed and no active session.
                agent.Controller.SetValidateResult(ValidateResult.Unlicensed);
                RdpStack.Current.ReportSession("Available", null, null, string.Empty);
            }
        }

        [Fact]
        public void GetReadsValuesAndAPersistentQueryNotifiesUntilItIsDropped()
        {
            IDynamicDataQuery query = AgentHarness.Client<IDynamicDataQuery>("IDynamicDataQuery");
            agent.Cache.SetData("Workstation.StateValues.FarmName", "farm-1");
            agent.Cache.SetData("Workstation.StateValues.FarmId", "farm-id-1");

            // Without a QueryId this is a one-off read. The property is a pattern over keys, so
            // (FarmName|FarmId) returns both values.
            GetReply reply = query.Get(new GetRequest { Query = new QueryExpression { Properties = new List<string> { "Workstation.StateValues.(FarmName|FarmId)" } } });
            Assert.Contains(new KeyValuePair<string, string>("Workstation.StateValues.FarmName", "farm-1"), reply.Properties);
            Assert.Contains(new KeyValuePair<string, string>("Workstation.StateValues.FarmId", "farm-id-1"), reply.Properties);

            Func<string, GetRequest> subscribe = property => new GetRequest
            {
                Query = new QueryExpression { Properties = new List<string> { property } },
                QueryId = "query-1",
                SinkServices = ControllerService("IDynamicDataSink"),
                CallbackDelay = 100,
            };
            Func<string, bool> notified = property => agent.Controller.ReceivedRequests.OfType<ControllerNotify>()
                .Any(n => n.QueryId == "query-1" && n.Properties.Any(p => p.Key == property));
            query.Get(subscribe("Workstation.StateValues.FarmName"));
            agent.Cache.SetData("Workstation.StateValues.FarmName", "farm-2");
            // Polls every 50 ms for up to 10 seconds for the FarmName notification.
            for (int i = 0; i < 200 && !notified("Workstation.StateValues.FarmName"); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(notified("Workstation.StateValues.FarmName"));

            // Dropped, then the same query id subscribes to another value.
            query.Get(new GetRequest { Query = new QueryExpression { Properties = new List<string> { "Workstation.StateValues.FarmName" } }, QueryId = "query-1" });
            query.Get(subscribe("Workstation.StateValues.FarmId"));
            // Earlier notifications are counted first. The test then waits for FarmId and half a
            // second more, so that a late FarmName notification would also show up. Single,
            // together with the key check, proves that only FarmId is still watched; a surviving
            // FarmName subscription would add a second notification or a second key.
            int before = agent.Controller.ReceivedRequests.OfType<ControllerNotify>().Count();
            agent.Cache.SetData("Workstation.StateValues.FarmName", "farm-3");
            agent.Cache.SetData("Workstation.StateValues.FarmId", "farm-id-2");
            for (int i = 0; i < 200 && !notified("Workstation.StateValues.FarmId"); i++)
            {
                Thread.Sleep(50);
            }
            Thread.Sleep(500);
            ControllerNotify after = agent.Controller.ReceivedRequests.OfType<ControllerNotify>().Skip(before).Single();
            Assert.Equal(new[] { "Workstation.StateValues.FarmId" }, after.Properties.Select(p => p.Key).ToArray());
        }

        [Fact]
        public void AKeepAliveThatCannotBeDeliveredIsTriedAgainAPeriodLater()
        {
            var unreachable = new List<ServiceReference> { new ServiceReference { Endpoints = new List<EndpointReference>
            {
                new EndpointReference { Address = "http://localhost:18499/Obrotro/CdsController/IDynamicDataSink", Binding = "BasicHttpBinding_IDynamicDataSink", Contract = "Obrotro.Cds.Protocol.Controller.IDynamicDataSink" },
            } } };
            // The sink's port 18499 is not one the harness listens on, so every keep-alive to it
            // fails. The keep-alive period is 400 ms.
            var request = new GetRequest { Query = new QueryExpression { Properties = new List<string> { "Workstation.StateValues.FarmName" } }, QueryId = "keep-alive", SinkServices = unreachable, KeepAlivePeriod = 400 };
            IDynamicDataQuery query = AgentHarness.Client<IDynamicDataQuery>("IDynamicDataQuery");
            query.Get(request);
            try
            {
                // After the first period has passed, the WorkerMonitor's NotificationSleep handle
                // is sampled every 10 ms for one second. Each time it is seen signalled counts as
                // one pass. A retry once per period gives two or three passes, while the upper
                // bound of 10 rules out resending without pause.
                Thread.Sleep(500);
                WaitHandle slept = ((WorkerMonitor)agent.Cache.WorkerMonitor).NotificationSleep;
                int passes = 0;
                for (DateTime end = DateTime.UtcNow.AddSeconds(1); DateTime.UtcNow < end; )
                {
                    if (slept.WaitOne(10))
                    {
                        passes++;
                    }
                }
                Assert.InRange(passes, 1, 10);
            }
            finally
            {
                // Re-sending the same query id without sink services drops the subscription, so
                // later tests are not slowed by the unreachable sink.
                request.SinkServices = null;
                query.Get(request);
            }
        }

        [Fact]
        public void SetStoresTheWorkerSettingsAndHandsTheMergedIcaSettingsToTheStack()
        {
            // A policy DWORD is set under the machine's Policies key first. The merged
            // configuration checked at the end shows it as "true".
            using (RegistryKey ica = Registry.LocalMachine.CreateSubKey(@"Software\Policies\Obrotro\VirtualDesktopAgent\ICA"))
            {
                ica.SetValue("ClipboardRedirection", 1, RegistryValueKind.DWord);
            }
            var settings = new XmlDocument();
            // The listener settings are in the same XML namespace as the stack's configuration.
            settings.LoadXml("<Config xmlns=\"Portica.xsd\"><Listener><Port>1494</Port></Listener></Config>");
            var request = new SetRequest
            {
                WorkerSettings = new WorkerSettings { FarmName = "farm-s", HasValidLicense = true, LicenseServerName = "licence.example.test", LicenseServerPort = 27000 },
                ProtocolSettings = new List<ProtocolSettings> { new ProtocolSettings { ProtocolName = "IcaProtocol", Settings = settings.DocumentElement } },
            };

            Assert.Equal(SetResult.Success, AgentHarness.Client<IConfiguration>("IConfiguration").Set(request));

            // The licence server name can be read through IDynamicDataQuery as soon as Set
            // returns.
            GetReply reply = AgentHarness.Client<IDynamicDataQuery>("IDynamicDataQuery").Get(new GetRequest { Query = new QueryExpression { Properties = new List<string> { "Workstation.StateValues.LicenseServerName" } } });
            Assert.Contains(new KeyValuePair<string, string>("Workstation.StateValues.LicenseServerName", "licence.example.test"), reply.Properties);
            object port = null;
            // The registry copy is written later, so it is polled every 50 ms for up to 10
            // seconds.
            for (int i = 0; i < 200 && port == null; i++)
            {
                Thread.Sleep(50);
                port = Registry.LocalMachine.OpenSubKey(agent.MachineKey + @"\State").GetValue("LicenseServerPort");
            }
            using (RegistryKey state = Registry.LocalMachine.OpenSubKey(agent.MachineKey + @"\State"))
            {
                // The port and the boolean HasValidLicense are stored as DWORDs, with true as 1.
                // The farm name is stored as a string.
                Assert.Equal(27000, state.GetValue("LicenseServerPort"));
                Assert.Equal(RegistryValueKind.DWord, state.GetValueKind("LicenseServerPort"));
                Assert.Equal(1, state.GetValue("HasValidLicense"));
                Assert.Equal(RegistryValueKind.DWord, state.GetValueKind("HasValidLicense"));
                Assert.Equal("farm-s", state.GetValue("FarmName"));
            }
            var merged = new XmlDocument();
            // The stack received the request's listener XML merged with policy: Port stays 1494
            // from the request, and ClipboardRedirection, a DWORD 1 in the registry, becomes a
            // Policy element with "true".
            merged.LoadXml(agent.Ica.Configuration.Xml);
            Assert.Equal("1494", merged.DocumentElement["Listener"]["Port"].InnerText);
            Assert.Equal("true", merged.DocumentElement["Policy"]["ClipboardRedirection"].InnerText);
        }

        [Fact]
        public void SessionRequestsReachTheActiveStackAndFailuresComeBack()
        {
            // LogOn needs this to be the only active session, which the ticket test's finally
            // block ensures.
            Assert.Equal(PrepareResult.Success, Prepare("launch-s", 5000, "RDP").Result);
            string session = LogOn();
            ISessionManager sessions = AgentHarness.Client<ISessionManager>("ISessionManager");
            var list = new SessionList { Sessions = new List<string> { session }, MaximumWaitTime = 10000 };
            var message = new Message { Title = "Notice", Text = "Maintenance at noon", Style = MessageStyle.Information };

            Assert.Empty(sessions.SendMessage(list, message).Failed);
            Assert.Equal("Notice: Maintenance at noon", RdpStack.Current.Messages.Last());

            Assert.Empty(sessions.Disconnect(list).Failed);
            // Disconnect shows in the cache at once, and a message to the disconnected session
            // then comes back in Failed.
            Assert.Equal(WorkerSessionState.Disconnected, agent.Cache.GetData("Session." + session + ".State"));
            Assert.Equal(new[] { session }, sessions.SendMessage(list, message).Failed);

            Assert.Empty(sessions.LogOff(list).Failed);
            // After log-off no session key remains, so Eventually waits for the wildcard query to
            // return nothing.
            Assert.Null(agent.Eventually("Session.*.State", null));
        }

        /// <summary>
        /// In an application domain of its own, loaded from a copy of the executable's folder
        /// without the plug-in, as the plug-in is already loaded here.
        /// </summary>
        [Fact]
        public void WithoutTheRdpPlugInStackControllerDoesNotInitialize()
        {
            string folder = Path.GetDirectoryName(typeof(StackController).Assembly.Location);
            string copy = Path.Combine(TestHost.Root, "no-plug-in");
            Directory.CreateDirectory(copy);
            // Every file except RdpPlugIn.dll is copied, so assembly resolution in the new domain,
            // based on that folder, cannot find the plug-in whatever this domain has loaded.
            foreach (string file in Directory.GetFiles(folder).Where(f => Path.GetFileName(f) != "RdpPlugIn.dll"))
            {
                File.Copy(file, Path.Combine(copy, Path.GetFileName(file)), true);
            }
            AppDomain domain = AppDomain.CreateDomain("no-plug-in", null, new AppDomainSetup { ApplicationBase = copy });
            try
            {
                // The probe runs inside the new domain and hands back only a type name, so no
                // exception object has to cross the domain boundary.
                var probe = (StackProbe)domain.CreateInstanceAndUnwrap(typeof(StackProbe).Assembly.FullName, typeof(StackProbe).FullName);
                Assert.Equal("FileNotFoundException", probe.Initialize());
            }
            finally
            {
                // Unload runs even when the assertion fails.
                AppDomain.Unload(domain);
            }
        }

        public class StackProbe : MarshalByRefObject
        {
            /// <summary>The type of the exception Initialize throws, or "loaded".</summary>
            public string Initialize()
            {
                // Any exception is reduced to its type name. Success returns "loaded", which the
                // test counts as a failure.
                using (var cache = new WorkerStateCache(null, null))
                {
                    try
                    {
                        new StackController(cache).Initialize();
                        return "loaded";
                    }
                    catch (Exception e)
                    {
                        return e.GetType().Name;
                    }
                }
            }
        }

        /// <summary>
        /// The stacks StackController loaded when its host opened, up to their unloading; it runs
        /// last, as Mono cannot host the stacks' pipes again in the same process.
        /// </summary>
        [Fact]
        public void LoadedStacksReportStateSessionsListeningAndErrorsUntilUnloaded()
        {
            StackController controller = (StackController)agent.Cache.StackController;
            Assert.NotNull(RdpStack.Current);
            Assert.True(agent.Ica.HasClient);
            Assert.Equal(WorkerState.Available, agent.Eventually("Workstation.State", WorkerState.Available));

            // A session being prepared takes the worker to FullCapacity, and reporting Available
            // again undoes it.
            RdpStack.Current.ReportSession("PreparingNewSession", null, null, string.Empty);
            Assert.Equal(WorkerState.FullCapacity, agent.Eventually("Workstation.State", WorkerState.FullCapacity));
            RdpStack.Current.ReportSession("Available", null, null, string.Empty);

            RdpStack.Current.ReportSession("Active", "NT AUTHORITY", "NETWORK SERVICE", "client-1");
            // Keys.Single requires that earlier tests left no session behind.
            string session = agent.Cache.QueryData("Session.*.State").Keys.Single().Split('.')[1];
            Assert.Equal(WorkerSessionState.Active, agent.Cache.GetData("Session." + session + ".State"));
            Assert.Equal("client-1", agent.Cache.GetData("Session." + session + ".Client.Name"));
            Assert.Equal("RDP", agent.Cache.GetData("Session." + session + ".Connection.Protocol"));
            // With RDP active, LogOff given null for the sessions and a 10-second limit ends this
            // session, and the wildcard state key disappears.
            controller.ActivateProtocol("RDP", null);
            controller.LogOff(null, TimeSpan.FromSeconds(10));
            Assert.Null(agent.Eventually("Session.*.State", null));

            // The lowercase "ica" name is accepted. A launch listening on that stack returns
            // addresses on port 1494 and takes the worker to FullCapacity.
            controller.ActivateProtocol("ica", null);
            ProtocolConnectionDetails ica = controller.StartListening("launch-1", TimeSpan.FromSeconds(10), new List<KeyValuePair<string, string>>());
            Assert.All(ica.IPDetails, address => Assert.Equal(new[] { 1494 }, address.Ports));
            Assert.Equal(WorkerState.FullCapacity, agent.Eventually("Workstation.State", WorkerState.FullCapacity));
            controller.ActivateProtocol("RDP", null);
            // Back on RDP, the single address carries only RdpStack.Port.
            Assert.Equal(new[] { RdpStack.Port }, controller.StartListening("launch-2", TimeSpan.FromSeconds(10), null).IPDetails.Single().Ports);

            agent.Ica.ReportError("LicenseError", "No licence");
            Assert.Equal("LicenseError", agent.Eventually("Workstation.PortIcaError.Reason", "LicenseError"));
            Assert.Equal("No licence", agent.Cache.GetData("Workstation.PortIcaError.Message"));

            controller.Uninitialize();
            Assert.Null(RdpStack.Current);
            Assert.Throws<OperationFailedException>(() => controller.ActivateProtocol("RDP", null));
        }
    }
}
