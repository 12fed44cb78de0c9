using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Obrotro.Cds.CdsUtilities.EventLogManagement;
using Obrotro.Cds.IcaStackService;
using Obrotro.Cds.Protocol;
using Obrotro.Cds.ProtocolStack;
using Obrotro.Cds.RdpPlugIn;
using Obrotro.Cds.WorkstationAgent;
using Xunit;

namespace WorkstationAgent.Tests
{
    /// <summary>
    /// StackController as AgentService sets it up: its IStackManager host open on the App.config
    /// endpoint, the RDP plug-in stand-in beside the executable and the ICA stack service stand-in
    /// running.
    /// </summary>
    public class ProtocolStackTests : IDisposable
    {
        private readonly WorkerStateCache cache;
        private readonly EventLogManager eventLog;
        private readonly StackController controller;
        private readonly ServiceHost host;
        private readonly IcaStackService ica;

        public ProtocolStackTests()
        {
            TestHost.Init();
            cache = new WorkerStateCache(null, null);
            eventLog = new EventLogManager("Stacks " + Guid.NewGuid().ToString("N"));
            eventLog.AddEventGroup("PortIcaConnection");
            eventLog.AddEventGroup("BrokeredSessionState");
            cache.EventLogManager = eventLog;
            controller = new StackController(cache);
            cache.StackController = controller;
            ica = new IcaStackService(IcaStackService.DefaultAddress);
            host = new ServiceHost(controller);
            host.Open();
        }

        public void Dispose()
        {
            host.Close();
            ica.Dispose();
            controller.Dispose();
            eventLog.Dispose();
            cache.Dispose();
        }

        private void Initialize()
        {
            controller.Initialize();
            for (int i = 0; i < 200 && !ica.HasClient; i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(ica.HasClient);
        }

        private object Eventually(string key, object expected)
        {
            object value = null;
            for (int i = 0; i < 200; i++)
            {
                value = cache.QueryData(key).Values.FirstOrDefault();
                if (Equals(value, expected))
                {
                    break;
                }
                Thread.Sleep(50);
            }
            return value;
        }

        /// <summary>
        /// One test for the loaded stacks' whole life: under Mono, closing the duplex channel to the
        /// ICA stack service on Uninitialize takes a minute.
        /// </summary>
        [Fact]
        public void LoadedStacksReportStateSessionsListeningAndErrorsUntilUnloaded()
        {
            Initialize();
            Assert.NotNull(RdpStack.Current);
            Assert.Equal(WorkerState.Available, Eventually("Workstation.State", WorkerState.Available));

            RdpStack.Current.ReportSession("Active", "NT AUTHORITY", "NETWORK SERVICE", "client-1");
            string session = cache.QueryData("Session.*.State").Keys.Single().Split('.')[1];
            Assert.Equal(WorkerSessionState.Active, cache.GetData("Session." + session + ".State"));
            Assert.Equal("client-1", cache.GetData("Session." + session + ".Client.Name"));
            Assert.Equal("RDP", cache.GetData("Session." + session + ".Connection.Protocol"));
            controller.ActivateProtocol("RDP", null);
            controller.LogOff(null, TimeSpan.FromSeconds(10));
            Assert.Null(Eventually("Session.*.State", null));

            controller.ActivateProtocol("ica", null);
            ProtocolConnectionDetails ica = controller.StartListening("launch-1", TimeSpan.FromSeconds(10), new List<KeyValuePair<string, string>>());
            Assert.All(ica.IPDetails, address => Assert.Equal(new[] { 1494 }, address.Ports));
            Assert.Equal(WorkerState.FullCapacity, Eventually("Workstation.State", WorkerState.FullCapacity));
            controller.ActivateProtocol("RDP", null);
            Assert.Equal(new[] { RdpStack.Port }, controller.StartListening("launch-2", TimeSpan.FromSeconds(10), null).IPDetails.Single().Ports);

            this.ica.ReportError("LicenseError", "No licence");
            Assert.Equal("LicenseError", Eventually("Workstation.PortIcaError.Reason", "LicenseError"));
            Assert.Equal("No licence", cache.GetData("Workstation.PortIcaError.Message"));

            controller.Uninitialize();
            Assert.Null(RdpStack.Current);
            Assert.Throws<OperationFailedException>(() => controller.ActivateProtocol("RDP", null));
        }

        [Fact]
        public void WithoutTheRdpPlugInNoStackIsLoaded()
        {
            string plugIn = Path.Combine(Path.GetDirectoryName(typeof(StackController).Assembly.Location), "RdpPlugIn.dll");
            File.Move(plugIn, plugIn + ".away");
            try
            {
                Assert.Throws<FileNotFoundException>(() => controller.Initialize());
                Assert.Throws<OperationFailedException>(() => controller.ActivateProtocol("ICA", null));
            }
            finally
            {
                File.Move(plugIn + ".away", plugIn);
            }
        }
    }
}
