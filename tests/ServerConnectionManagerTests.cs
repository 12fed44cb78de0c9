using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using Obrotro.Cds.ADSupport;
using Obrotro.Cds.CdsUtilities.EventLogManagement;
using Obrotro.Cds.ControllerStandIn;
using Obrotro.Cds.Protocol.Controller;
using Obrotro.Cds.WorkstationAgent;
using Xunit;

namespace WorkstationAgent.Tests
{
    public class ServerConnectionManagerTests : IDisposable
    {
        private static readonly SecurityIdentifier ComputerSid = new SecurityIdentifier("S-1-5-21-1000-2000-3000-1104");
        /// <summary>
        /// The GUID suffix makes the event source unique per test instance, so the event ids the
        /// third test reads back by source come only from this run.
        /// </summary>
        private readonly string source = "Registration " + Guid.NewGuid().ToString("N");
        private readonly WorkerStateCache cache;
        private readonly EventLogManager eventLog;

        public ServerConnectionManagerTests()
        {
            TestHost.Init();
            cache = new WorkerStateCache(null, null);
            eventLog = new EventLogManager(source);
            eventLog.AddEventGroup("ControllerList");
            eventLog.AddEventGroup("NotRegisteredWithAnyControllers");
            cache.EventLogManager = eventLog;
            cache.ControllerChannelFactory = new ControllerConnectionFactory();
            cache.AddService(new ServiceHost(typeof(ConfigurationManagerService)).Description);
            cache.AddService(new ServiceHost(typeof(DataQueryService)).Description);
            // A start-up retry publishes the same service again.
            cache.AddService(new ServiceHost(typeof(DataQueryService)).Description);
        }

        public void Dispose()
        {
            eventLog.Dispose();
            cache.Dispose();
        }

        /// <summary>The farm as a directory would answer: one controller per port, on loopback.</summary>
        private void Farm(params int[] ports)
        {
            cache.ADProvider = new DirectoryAnswer(ComputerSid, ports.Select(port => new ADControllerInfo("ddc" + port, "localhost", null, new[]
            {
                new RegistrarEndpointInfo
                {
                    Address = "http://localhost:" + port + "/Obrotro/CdsController/IRegistrar",
                    Binding = "WsHttpBindingIRegistrarEndpoint",
                    Contract = "Obrotro.Cds.Protocol.Controller.IRegistrar",
                },
            })).ToList());
        }

        private static T WaitFor<T>(ControllerStandIn controller, Func<T, bool> match) where T : class
        {
            // Polls up to 400 times at 50 ms each, about 20 seconds, and returns the first
            // recorded request of type T that matches. On timeout the message lists every request
            // type that did arrive.
            for (int i = 0; i < 400; i++)
            {
                T found = controller.ReceivedRequests.OfType<T>().FirstOrDefault(match);
                if (found != null)
                {
                    return found;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("The controller stand-in received no " + typeof(T).Name + "; it has " + string.Join(", ", controller.ReceivedRequests.Select(r => r.GetType().Name)));
        }

        [Fact]
        public void OpenRegistersWithThePublishedServicesHeartbeatsAndCloseDeregisters()
        {
            Farm(18181);
            using (var controller = new ControllerStandIn("http://localhost:18181/Obrotro/CdsController"))
            using (var manager = new ServerConnectionManager(cache, 1000, 100))
            {
                manager.Open();
                RegisterRequest register = WaitFor<RegisterRequest>(controller, r => true);
                // The test name treats a string request equal to the registration id as the
                // heartbeat. Waiting for it means the manager has moved past registering before
                // IsConnected is read.
                WaitFor<string>(controller, id => id == register.Id);

                Assert.True(manager.IsConnected);
                Assert.Equal(RegisterReason.Startup, register.Reason);
                Assert.StartsWith(ComputerSid.Value + ":", register.Id);
                // The constructor makes three AddService calls but two services are expected, so
                // the repeated DataQueryService description must appear only once.
                Assert.Equal(2, register.Services.Length);
                // Worker addresses use port 8081 from the published services, not the controller's
                // port.
                Assert.Equal("http://localhost:8081/Obrotro/CdsWorker/IConfiguration", register.Services[0].Endpoints.Single().Address);
                var endpoint = register.Services[1].Endpoints.Single();
                Assert.Equal("http://localhost:8081/Obrotro/CdsWorker/IDynamicDataQuery", endpoint.Address);
                Assert.Equal("BasicHttpBinding_IDynamicDataQuery", endpoint.Binding);
                Assert.Equal("Obrotro.Cds.Protocol.Worker.IDynamicDataQuery", endpoint.Contract);
                Assert.Contains(register.Capabilities, c => c.Name == Capability.DesktopDelivery);
                // Registration leaves its id in the cache and the computer SID under the desktop
                // id key.
                Assert.Equal(register.Id, cache.ServerConnectionWorkerId);
                Assert.Equal(ComputerSid.Value, cache.GetData("Workstation.StateValues.DesktopId"));

                manager.Close();
                // Single right after Close means the deregistration has already reached the
                // controller, exactly once, by the time Close returns.
                DeregisterRequest deregister = controller.ReceivedRequests.OfType<DeregisterRequest>().Single();
                Assert.Equal(register.Id, deregister.Id);
                Assert.Equal(DeregisterReason.Shutdown, deregister.Reason);
                Assert.False(manager.IsConnected);
            }
        }

        [Fact]
        public void ARejectedHeartbeatMovesToTheNextController()
        {
            Farm(18182, 18183);
            using (var first = new ControllerStandIn("http://localhost:18182/Obrotro/CdsController"))
            using (var second = new ControllerStandIn("http://localhost:18183/Obrotro/CdsController"))
            using (var manager = new ServerConnectionManager(cache, 1000, 100))
            {
                manager.Open();
                WaitFor<RegisterRequest>(first, r => true);
                // From here the first controller rejects calls, so the next heartbeat must lead to
                // a registration on the second controller with reason Failover.
                first.SetAccept(false);

                RegisterRequest failover = WaitFor<RegisterRequest>(second, r => true);
                Assert.Equal(RegisterReason.Failover, failover.Reason);
                WaitFor<string>(second, id => id == failover.Id);
                Assert.True(manager.IsConnected);
            }
        }

        [Fact]
        public void AControllerThatNeverAnswersLeavesTheAgentUnregistered()
        {
            // No ControllerStandIn listens on 18189, so every attempt to reach the controller
            // fails.
            Farm(18189);
            using (var manager = new ServerConnectionManager(cache, 1000, 100))
            {
                manager.Open();
                // Waits up to 200 × 50 ms, about 10 seconds, for event 1223 under this test's
                // source.
                for (int i = 0; i < 200 && !EventLogThrottlingTests.EventIds(source).Contains(1223); i++)
                {
                    Thread.Sleep(50);
                }
                Assert.False(manager.IsConnected);
                // The first four events must appear in exactly this order.
                Assert.Equal(new long[] { 1218, 1235, 1221, 1223 }, EventLogThrottlingTests.EventIds(source).Take(4).ToArray());
            }
        }
    }
}
