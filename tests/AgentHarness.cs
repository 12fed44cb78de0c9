using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Microsoft.Win32;
using Obrotro.Cds.CdsController.DynamicDataStore;
using Obrotro.Cds.CdsUtilities;
using Obrotro.Cds.ControllerStandIn;
using Obrotro.Cds.IcaStackService;
using Obrotro.Cds.WorkstationAgent;

namespace WorkstationAgent.Tests
{
    /// <summary>
    /// The agent's components set up as AgentService.OnStart does, and its WCF hosts opened by
    /// AgentService's own start-up stage, with the controller and stack stand-ins running. The
    /// identity check that stops OnStart here is not part of it: the steps after it are taken
    /// directly, through AgentService's private members.
    /// </summary>
    public sealed class AgentHarness : IDisposable
    {
        public const string ControllerAddress = "http://localhost:18480/Obrotro/CdsController";

        /// <summary>
        /// A new GUID segment per harness keeps separate runs from reading each other's registry
        /// values.
        /// </summary>
        public readonly string MachineKey = @"Software\Obrotro\Tests\" + Guid.NewGuid().ToString("N") + @"\VirtualDesktopAgent";
        public readonly WorkerStateCache Cache;
        public readonly ControllerStandIn Controller;
        public readonly IcaStackService Ica;
        private readonly AgentService agent = new AgentService();

        public AgentHarness()
        {
            TestHost.Init();
            // The State subkey is created up front. The cache is opened on its parent, and the
            // configuration test later polls values written under State.
            Registry.LocalMachine.CreateSubKey(MachineKey + @"\State").Close();
            Cache = new WorkerStateCache(new Win32Registry().LocalMachine.OpenSubKey(MachineKey), null);
            // A fixed directory answer with one SID and no controllers takes the place of the
            // directory lookup. The same SID string is stored as DesktopId by the ticket test.
            Cache.ADProvider = new DirectoryAnswer(new System.Security.Principal.SecurityIdentifier("S-1-5-21-1000-2000-3000-1104"), new List<Obrotro.Cds.ADSupport.ADControllerInfo>());
            Controller = new ControllerStandIn(ControllerAddress);
            Ica = new IcaStackService(IcaStackService.DefaultAddress);

            // The cache goes into the private field before any private method is invoked, as
            // OnStart would leave it.
            Set("workerStateCache", Cache);
            Invoke("SetupEventLogGroup");
            // The event-log manager is read back from the agent only after SetupEventLogGroup has
            // run, so these two lines must keep their order.
            Cache.EventLogManager = (Obrotro.Cds.CdsUtilities.EventLogManagement.IEventLogManager)Get("m_eventLogManager");
            // The handler is bound by name to this agent instance, so cache changes matching
            // WorkerStateCacheQuery reach the agent's private handler as they do in the service.
            Cache.AddDataChangedListener((string)Get("WorkerStateCacheQuery"),
                (DataStoreEventHandler)Delegate.CreateDelegate(typeof(DataStoreEventHandler), agent, "WorkerStateCacheDataChangedHandler"), 0, null);
            Cache.ControllerChannelFactory = new ControllerConnectionFactory();
            Cache.StackController = new StackController(Cache);
            Cache.WorkerMonitor = new WorkerMonitor(Cache);
            Cache.WorkerMonitor.StartMonitoring();
            Cache.Launcher = new Launcher(Cache);
            Cache.ServerConnectionManager = new ServerConnectionManager(Cache);
            Cache.SessionIdentityReceiver = new SessionIdentityReceiver(Cache);

            // ServiceId is a private nested type, so the hosts dictionary, Dictionary<ServiceId,
            // ServiceHostBase>, is closed and created by reflection.
            Type serviceId = typeof(AgentService).GetNestedType("ServiceId", BindingFlags.NonPublic);
            Set("serviceHosts", Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(serviceId, typeof(ServiceHostBase))));
            Invoke("DoAgentFoundBaseOUOrSomeWcfServicesStarted");
            // Any state short of AllWcfServicesStarted fails the whole fixture here rather than in
            // each test.
            if (Get("state").ToString() != "AllWcfServicesStarted")
            {
                throw new InvalidOperationException("The agent's WCF services did not all start");
            }
            for (int i = 0; i < 200 && !Ica.HasClient; i++)
            {
                Thread.Sleep(50);
            }
        }

        /// <summary>A client of one of the agent's services, as the controller makes it.</summary>
        public static T Client<T>(string contract)
        {
            // Each call builds a new factory and channel with a default BasicHttpBinding,
            // addressed to the agent's hosts on port 8081 under CdsWorker.
            return new ChannelFactory<T>(new BasicHttpBinding(), "http://localhost:8081/Obrotro/CdsWorker/" + contract).CreateChannel();
        }

        /// <summary>The value under key once it equals expected, or the last value seen.</summary>
        public object Eventually(string key, object expected)
        {
            // Polls every 50 ms for up to 10 seconds. Only the first value the query returns is
            // compared, so for a wildcard key such as Session.*.State the value is null once
            // nothing matches; passing null as expected therefore waits until every session is
            // gone.
            object value = null;
            for (int i = 0; i < 200; i++)
            {
                value = Cache.QueryData(key).Values.FirstOrDefault();
                if (Equals(value, expected))
                {
                    break;
                }
                Thread.Sleep(50);
            }
            return value;
        }

        public void Dispose()
        {
            // The agent's hosts close before the components behind them are disposed.
            Invoke("ClosedownService");
            Cache.Launcher.Dispose();
            Cache.WorkerMonitor.Dispose();
            Cache.StackController.Dispose();
            ((IDisposable)Cache.EventLogManager).Dispose();
            Ica.Dispose();
            Controller.Dispose();
            Cache.Dispose();
        }

        private object Get(string field)
        {
            return typeof(AgentService).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(agent);
        }

        private void Set(string field, object value)
        {
            typeof(AgentService).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(agent, value);
        }

        private void Invoke(string method)
        {
            typeof(AgentService).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(agent, null);
        }
    }
}

namespace WorkstationAgent.Tests
{
    /// <summary>Orders a class's tests as they are written.</summary>
    public class DeclarationOrder : Xunit.Sdk.ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : Xunit.Abstractions.ITestCase
        {
            // The test method's metadata token serves as the sort key for source order. The cast
            // assumes reflection-backed test methods, as xUnit provides them.
            return testCases.OrderBy(test => ((Xunit.Abstractions.IReflectionMethodInfo)test.TestMethod.Method).MethodInfo.MetadataToken);
        }
    }
}
