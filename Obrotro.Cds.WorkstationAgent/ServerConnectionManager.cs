/*
 * Runs a registration loop on a background thread of its own: each round walks the controllers
 * read from the directory, starting after the last one that accepted, and offers every registrar
 * endpoint a RegisterRequest until one accepts. The accepted connection is stored in m_connection
 * and heartbeats, and the thread then sleeps on m_wake until a heartbeat failure clears the
 * connection or Stop sets m_closing. m_lock guards the connection and thread fields, which the
 * caller's threads, the heartbeat callback and the loop all touch. Stop must join the thread
 * before taking the connection, so the deregistration reaches whichever controller the loop
 * registered with last.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel.Description;
using System.Threading;
using Obrotro.Cds.ADSupport;
using Obrotro.Cds.CdsUtilities;
using Obrotro.Cds.CdsUtilities.EventLogManagement;
using Obrotro.Cds.Protocol.Controller;
using Obrotro.Cds.Protocol.Worker;
using EndpointReference = Obrotro.Cds.Protocol.Worker.EndpointReference;
using EventId = Obrotro.Cds.CdsUtilities.NTEventLog.EventId;
using Reply = Obrotro.Cds.Protocol.Controller.Reply;

namespace Obrotro.Cds.WorkstationAgent
{
    /// <summary>
    /// Keeps this worker registered with one of the farm's controllers. A thread of its own
    /// registers with the controllers in turn, advertising the services the agent published;
    /// the accepted connection then heartbeats, and when a heartbeat fails or is rejected the
    /// next controller is tried. A round in which no controller accepts is retried after a delay
    /// that doubles up to MaxRegistrationRetryPeriodInSeconds.
    /// </summary>
    public class ServerConnectionManager : IServerConnectionManager
    {
        private const string ControllerNameResolution = "ControllerNameResolution";
        /// <summary>
        /// Five minutes between heartbeats, and ten seconds before the first retry after a failed
        /// round.
        /// </summary>
        private const int DefaultHeartbeatIntervalMs = 5 * 60 * 1000;
        private const int DefaultFirstRetryDelayMs = 10 * 1000;

        private readonly IWorkerStateCache m_cache;
        private readonly int m_heartbeatIntervalMs;
        private readonly int m_firstRetryDelayMs;
        private readonly object m_lock = new object();
        /// <summary>
        /// An AutoResetEvent, so a Set that lands before the thread waits stays signalled and the
        /// wake-up is not lost; it ends either the retry delay or the idle wait.
        /// </summary>
        private readonly AutoResetEvent m_wake = new AutoResetEvent(false);

        private IList<ADControllerInfo> m_controllers;
        /// <summary>
        /// Index of the controller the next round starts from; it moves one past each controller
        /// that accepts, so after a failover the next controller is tried first.
        /// </summary>
        private int m_nextController;
        private IServerConnection m_connection;
        private Thread m_registrationThread;
        /// <summary>
        /// Volatile because the registration thread reads it outside the lock, between attempts and
        /// around its waits.
        /// </summary>
        private volatile bool m_closing;

        public ServerConnectionManager(IWorkerStateCache cache)
            : this(cache, DefaultHeartbeatIntervalMs, DefaultFirstRetryDelayMs)
        {
        }

        /// <summary>
        /// Lets the tests, to which the assembly exposes its internals, use short heartbeat and
        /// retry periods.
        /// </summary>
        internal ServerConnectionManager(IWorkerStateCache cache, int heartbeatIntervalMs, int firstRetryDelayMs)
        {
            if (cache == null)
            {
                throw new ArgumentNullException("cache");
            }
            m_cache = cache;
            m_heartbeatIntervalMs = heartbeatIntervalMs;
            m_firstRetryDelayMs = firstRetryDelayMs;

            // A per-registrar event group is created on demand for each registrar location; with
            // suppression on, the group follows the configured threshold count and window, and the
            // repeated-failure event names that location.
            TimeBasedSuppressConfig registration = cache.PerControllerRegistrationTimeBasedSuppressConfig;
            cache.EventLogManager.AddDynamicEventGroup(EventLogGroup.ControllerRegistration,
                delegate(string prefix, string registrarLocation, IEventLogManager manager)
                {
                    if (cache.SuppressPerControllerRegistrationMessages)
                    {
                        manager.AddEventGroup(EventLogGroup.PerControllerRegistration(registrarLocation),
                            new SuppressEventGroupAfterNOccurrence(registration.SuppressThresholdCount, registration.ThresholdWindowDuration,
                                EventId.CdsEventWorkerAgentRegistrationFailedRepeatedly, new object[] { registrarLocation }, registration.RemoveSuppressQuietDuration));
                    }
                    else
                    {
                        manager.AddEventGroup(EventLogGroup.PerControllerRegistration(registrarLocation));
                    }
                });
            // Name resolution messages are grouped per controller under this prefix, which matches
            // the group names RegisterWith uses; with suppression on, the group is given a
            // SuppressRepeatedMessage filter.
            cache.EventLogManager.AddDynamicEventGroup(ControllerNameResolution,
                delegate(string prefix, string controller, IEventLogManager manager)
                {
                    if (cache.SuppressPerControllerNameResolutionMessages)
                    {
                        manager.AddEventGroup(prefix + controller, new SuppressRepeatedMessage());
                    }
                    else
                    {
                        manager.AddEventGroup(prefix + controller);
                    }
                });
        }

        /// <summary>
        /// Read without the lock, so the answer can be stale as soon as it returns.
        /// </summary>
        public bool IsConnected
        {
            get { return m_connection != null; }
        }

        /// <summary>
        /// Reads the farm's controllers and starts registering with them.
        /// </summary>
        public void Open()
        {
            lock (m_lock)
            {
                // While a registration thread exists, Open does nothing; Stop clears the field,
                // and that is what lets Restore start a new thread after Suspend.
                if (m_registrationThread != null)
                {
                    return;
                }
                // The controller list is read again on every Open, so a restore picks up directory
                // changes; an empty list is logged as a warning and the thread still starts,
                // failing every round.
                m_controllers = m_cache.ADProvider.Farm.FindControllers();
                List<string> names = new List<string>();
                foreach (ADControllerInfo controller in m_controllers)
                {
                    names.Add(controller.ControllerDns);
                }
                if (names.Count > 0)
                {
                    m_cache.EventLogManager.DetectedInfo("ControllerList", EventId.CdsEventWorkerAgentGoodControllerList, string.Join(" ", names.ToArray()));
                }
                else
                {
                    m_cache.EventLogManager.DetectedWarning("ControllerList", EventId.CdsEventWorkerAgentBadControllerList);
                }

                // Cleared before the thread starts, because a previous Stop left it set and the
                // loop would otherwise exit at once.
                m_closing = false;
                m_nextController = 0;
                m_registrationThread = new Thread(RegistrationThreadBody);
                m_registrationThread.Name = "Controller registration";
                // A background thread does not keep the process alive if Close is never called.
                m_registrationThread.IsBackground = true;
                m_registrationThread.Start();
            }
        }

        /// <summary>
        /// Stops registering and heartbeating, and deregisters from the controller.
        /// </summary>
        public void Close()
        {
            Stop(DeregisterReason.Shutdown);
        }

        /// <summary>
        /// Closes the connection before the machine suspends.
        /// </summary>
        public void Suspend()
        {
            Stop(DeregisterReason.Suspending);
        }

        /// <summary>
        /// Registers again after the machine has resumed.
        /// </summary>
        public void Restore()
        {
            Open();
        }

        /// <summary>
        /// The controller has queried this worker, which shows the connection is alive: the
        /// heartbeat is restarted, so the next one is a whole interval away.
        /// </summary>
        public void NotifyContactedByController()
        {
            lock (m_lock)
            {
                if (m_connection != null)
                {
                    m_connection.StopHeartbeat();
                    m_connection.StartHeartbeat(m_heartbeatIntervalMs, m_connection.ConnectionId);
                }
            }
        }

        public void Dispose()
        {
            Close();
        }

        private void Stop(DeregisterReason reason)
        {
            Thread registrationThread;
            // Clearing the thread field under the lock makes a second Stop, or a Stop before any
            // Open, return early, so no connection is deregistered twice.
            lock (m_lock)
            {
                registrationThread = m_registrationThread;
                m_registrationThread = null;
                m_closing = true;
            }
            if (registrationThread == null)
            {
                return;
            }
            // Set breaks either wait in the loop; Join then ensures the thread can no longer
            // install a connection after it is taken below.
            m_wake.Set();
            registrationThread.Join();

            IServerConnection connection;
            lock (m_lock)
            {
                connection = m_connection;
                m_connection = null;
            }
            if (connection != null)
            {
                // Heartbeats stop before the deregister call so none is sent on a connection being
                // deregistered; OnHeartbeatFailure would ignore this connection anyway, since
                // m_connection is already null.
                connection.StopHeartbeat();
                try
                {
                    DeregisterRequest request = new DeregisterRequest();
                    request.Id = connection.ConnectionId;
                    request.Reason = reason;
                    connection.Channel.Deregister(request);
                }
                catch (Exception e)
                {
                    // A failed deregistration is only traced; the connection is disposed either
                    // way.
                    Log.TraceErr("Deregistering from {0} failed: {1}", connection.RegistrarLocation, e);
                }
                connection.Dispose();
            }
        }

        private void RegistrationThreadBody()
        {
            // The first registration reports Startup; every registration after an accepted one
            // reports Failover.
            RegisterReason reason = RegisterReason.Startup;
            int retryDelayMs = m_firstRetryDelayMs;
            while (!m_closing)
            {
                // Read without the lock: only this thread sets a connection, and
                // OnHeartbeatFailure clears it before setting m_wake.
                if (m_connection == null)
                {
                    if (Register(reason))
                    {
                        reason = RegisterReason.Failover;
                        retryDelayMs = m_firstRetryDelayMs;
                        continue;
                    }
                    // Register also returns false when Stop begins mid-round, and then no warning
                    // is logged.
                    if (m_closing)
                    {
                        break;
                    }
                    // The warning gives the coming delay in whole seconds.
                    m_cache.EventLogManager.DetectedWarning("NotRegisteredWithAnyControllers", EventId.CdsEventWorkerAgentNoSuccessfulRegister, retryDelayMs / 1000);
                    if (m_cache.ResynchroniseTimeOnFailedRegister)
                    {
                        ResynchroniseTime();
                    }
                    // Stop cuts the delay short through m_wake.
                    m_wake.WaitOne(retryDelayMs, false);
                    // Doubles in long arithmetic so it cannot overflow, capped at the configured
                    // maximum: with the default 10 s and a 60 s maximum the delays run 10, 20, 40,
                    // 60, 60 s, and a successful registration resets them.
                    retryDelayMs = (int)Math.Min(2L * retryDelayMs, 1000L * m_cache.MaxRegistrationRetryPeriodInSeconds);
                }
                else
                {
                    // Woken by a failed heartbeat or by Close.
                    m_wake.WaitOne();
                }
            }
        }

        /// <summary>
        /// One round over the controllers, starting with the next one; true when one accepted.
        /// </summary>
        private bool Register(RegisterReason reason)
        {
            // Collects every replica that failed in this round, across all controllers, and is
            // sent with each later attempt.
            List<ServiceReference> replicasTried = new List<ServiceReference>();
            // Stop is checked between controllers, not between one controller's registrar
            // endpoints; with no controllers the round returns false at once.
            for (int i = 0; i < m_controllers.Count && !m_closing; i++)
            {
                // Wraps around the list: with three controllers and m_nextController at 2, the
                // order is 2, 0, 1.
                int index = (m_nextController + i) % m_controllers.Count;
                ADControllerInfo controller = m_controllers[index];
                foreach (RegistrarEndpointInfo registrar in controller.ControllerRegistrarInfo)
                {
                    // Each registrar endpoint is offered as its own replica with a single
                    // endpoint.
                    ServiceReference replica = new ServiceReference();
                    EndpointReference endpoint = new EndpointReference();
                    endpoint.Address = registrar.Address;
                    endpoint.Binding = registrar.Binding;
                    endpoint.Contract = registrar.Contract;
                    replica.Endpoints = new List<EndpointReference> { endpoint };

                    if (RegisterWith(controller, replica, reason, replicasTried))
                    {
                        m_nextController = (index + 1) % m_controllers.Count;
                        return true;
                    }
                    replicasTried.Add(replica);
                }
            }
            return false;
        }

        private bool RegisterWith(ADControllerInfo controller, ServiceReference replica, RegisterReason reason, List<ServiceReference> replicasTried)
        {
            // The registrar is identified by the controller's resolved IP address, which also
            // names the per-registrar event group; a name that does not resolve counts as a failed
            // attempt.
            string registrarLocation = IPHelperUtilities.GetIPAddress(controller.ControllerDns);
            if (string.IsNullOrEmpty(registrarLocation))
            {
                m_cache.EventLogManager.DetectedWarning(ControllerNameResolution + controller.ControllerDns, EventId.CdsEventWorkerAgentBadControllerDns, controller.ControllerDns);
                return false;
            }
            m_cache.EventLogManager.DetectedInfo(ControllerNameResolution + controller.ControllerDns, EventId.CdsEventWorkerAgentGoodControllerDns, controller.ControllerDns, registrarLocation);
            string group = EventLogGroup.PerControllerRegistration(registrarLocation);

            ServerConnection connection = null;
            try
            {
                IRegistrar channel = m_cache.ControllerChannelFactory.CreateControllerChannel<IRegistrar>(replica.Endpoints[0], true);
                // The connection is made before the request so that its ConnectionId can serve as
                // the registration Id.
                connection = new ServerConnection(m_cache, registrarLocation, controller.ControllerName, channel);

                RegisterRequest request = new RegisterRequest();
                request.Id = connection.ConnectionId;
                request.Reason = reason;
                request.Services = PublishedServices();
                request.Capabilities = Capabilities();
                request.CurrentReplica = replica;
                // Only the replicas tried before this one are listed; the current one goes in
                // CurrentReplica.
                request.ReplicasTried = replicasTried.ToArray();

                Reply reply = channel.Register(request);
                if (!reply.Result)
                {
                    m_cache.EventLogManager.DetectedWarning(group, EventId.CdsEventWorkerAgentRegistrationRefused, controller.ControllerName);
                    connection.Dispose();
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("Registration with {0} failed: {1}", controller.ControllerDns, e);
                m_cache.EventLogManager.DetectedWarning(group, EventId.CdsEventWorkerAgentBadRegister, controller.ControllerName, e.Message, e.GetType());
                // connection is still null when creating the channel threw.
                if (connection != null)
                {
                    connection.Dispose();
                }
                return false;
            }

            // Only on success are the connection id and this computer's SID stored in the worker
            // state cache.
            m_cache.ServerConnectionWorkerId = connection.ConnectionId;
            m_cache.SetData("Workstation.StateValues.DesktopId", m_cache.ADProvider.FindThisComputerSid().Value);
            lock (m_lock)
            {
                // Set even when Close has begun: Close deregisters it once this thread has ended.
                m_connection = connection;
                // The handler is attached before the heartbeat starts, so an early failure is not
                // missed, and both happen under the lock, so NotifyContactedByController never
                // sees the connection before its heartbeat has started.
                connection.HeartbeatFailure += OnHeartbeatFailure;
                connection.StartHeartbeat(m_heartbeatIntervalMs, connection.ConnectionId);
            }
            m_cache.EventLogManager.DetectedInfo(group, EventId.CdsEventWorkerAgentGoodRegister, controller.ControllerName);
            return true;
        }

        /// <summary>
        /// Drops the connection whose heartbeat failed and wakes the registration thread, which
        /// registers with the next controller.
        /// </summary>
        private void OnHeartbeatFailure(object sender, EventArgs e)
        {
            IServerConnection failed = (IServerConnection)sender;
            lock (m_lock)
            {
                // A failure from a connection that is no longer current, because it was replaced
                // or taken by Stop, is ignored; whoever took it disposes it.
                if (m_connection != failed)
                {
                    return;
                }
                m_connection = null;
            }
            Log.TraceMsg("Heartbeat to {0} failed, registering with the next controller", failed.RegistrarLocation);
            // Disposed outside the lock, after the field has been cleared.
            failed.Dispose();
            // The loop then sees no connection and starts a round with the controller after the
            // failed one.
            m_wake.Set();
        }

        /// <summary>
        /// The endpoints of the services the agent published, one reference per service.
        /// </summary>
        private ServiceReference[] PublishedServices()
        {
            List<ServiceReference> services = new List<ServiceReference>();
            foreach (ServiceDescription service in m_cache.Services)
            {
                ServiceReference reference = new ServiceReference();
                reference.Endpoints = new List<EndpointReference>();
                foreach (ServiceEndpoint endpoint in service.Endpoints)
                {
                    EndpointReference endpointReference = new EndpointReference();
                    // The endpoint's name is sent as the binding and the contract type's full name
                    // as the contract; a service with no endpoints still yields a reference with
                    // an empty list.
                    endpointReference.Address = endpoint.Address.Uri.ToString();
                    endpointReference.Binding = endpoint.Name;
                    endpointReference.Contract = endpoint.Contract.ContractType.FullName;
                    reference.Endpoints.Add(endpointReference);
                }
                services.Add(reference);
            }
            return services.ToArray();
        }

        private CapabilityDescription[] Capabilities()
        {
            List<CapabilityDescription> capabilities = new List<CapabilityDescription>();
            CapabilityDescription desktop = new CapabilityDescription();
            // Desktop delivery is always advertised; an ICA capability is added for each installed
            // protocol named ICA in any letter case.
            desktop.Name = Capability.DesktopDelivery;
            capabilities.Add(desktop);
            foreach (string protocol in m_cache.GetInstalledProtocols)
            {
                if (string.Equals(protocol, "ICA", StringComparison.OrdinalIgnoreCase))
                {
                    CapabilityDescription ica = new CapabilityDescription();
                    ica.Name = Capability.IcaProtocol;
                    capabilities.Add(ica);
                }
            }
            return capabilities.ToArray();
        }

        /// <summary>
        /// A clock out of step with the domain's makes Kerberos refuse the registration, so the
        /// Windows time service is asked to resynchronise.
        /// </summary>
        private static void ResynchroniseTime()
        {
            try
            {
                // Runs on the registration thread, so a failed round can wait up to 30 s here
                // before its retry delay begins; if w32tm is still running by then, the wait just
                // ends without stopping it.
                using (Process resync = Process.Start(new ProcessStartInfo("w32tm", "/resync") { UseShellExecute = false, CreateNoWindow = true }))
                {
                    resync.WaitForExit(30000);
                }
            }
            catch (Exception e)
            {
                // A failure to run w32tm is only traced and does not stop the retry.
                Log.TraceErr("Time resynchronisation failed: {0}", e.Message);
            }
        }
    }
}
