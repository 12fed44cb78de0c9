namespace Obrotro.Cds.WorkstationAgent
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Security.Cryptography;
    using System.ServiceModel;
    using System.Text;
    using System.Threading;

    using Obrotro.Cds.CdsUtilities;
    using Obrotro.Cds.Protocol.Controller;

    /// <summary>
    /// Object that tracks a connection to a controller
    /// 
    /// This code plugs together the timer, protocol channel and state management components of
    /// the connection. 
    /// </summary>
    public class ServerConnection : IServerConnection, IDisposable
    {
        /// <summary>
        /// The timer factory
        /// </summary>
        private readonly ITimerFactory m_timerFactory;

        /// <summary>
        /// A unique conneciton id, set up at construction time.
        /// </summary>
        private string m_connectionId;

        /// <summary>
        /// Holds object that makes all the active state transitions
        /// </summary>
        private IWorkerStateCache m_workerStateCache;

        /// <summary>
        /// Tracks disposal state
        /// </summary>
        private bool m_disposed;

        /// <summary>
        /// Where we connect
        /// </summary>
        private readonly string m_registrarLocation;

        /// <summary>
        /// Name of the controller we are connecting to
        /// </summary>
        private readonly string m_controllerName;

        /// <summary>
        /// Channel to the registrar object
        /// </summary>
        private readonly IRegistrar m_channel;

        /// <summary>
        /// The heartbeat timer
        /// </summary>
        private ITimer m_timer;

        /// <summary>
        /// Initializes a new instance of the ServerConnection class
        /// 
        /// This constructor assumes the user will stick with the real wall-clock based timers
        /// from the cdsutilities library.  We need the cache object to provide AD access to
        /// extract the local computer id.
        /// </summary>
        /// <param name="cache">Object that provides some AD services</param>
        /// <param name="registrarLocation">Where to find the registrar</param>
        /// <param name="controllerName">Friendly name of controller</param>
        /// <param name="channel">Wcf proxy</param>
        public ServerConnection(IWorkerStateCache cache, string registrarLocation, string controllerName, IRegistrar channel)
            : this(cache, registrarLocation, controllerName, channel, new Win32TimerFactory())
        {
        }

        /// <summary>
        /// Initializes a new instance of the ServerConnection class
        /// 
        /// This constructor is for unit testing only.  We need the cache object to provide
        /// AD access to extract the local computer id
        /// </summary>
        /// <param name="cache">allows AD services access.</param>
        /// <param name="registrarLocation">Where to find the registrar</param>
        /// <param name="controllerName">Friendly name of controller</param>
        /// <param name="channel">Wcf proxy</param>
        /// <param name="timerFactory">Source of timers.</param>
        internal ServerConnection(IWorkerStateCache cache, string registrarLocation, string controllerName, IRegistrar channel, ITimerFactory timerFactory)
        {
            // The cache is needed here, not just stored: its AD provider supplies the computer SID
            // that starts the connection id below.
            if (cache == null)
            {
                throw new ArgumentNullException("cache");
            }

            if (registrarLocation == null)
            {
                throw new ArgumentNullException("registrarLocation");
            }

            if (timerFactory == null)
            {
                throw new ArgumentNullException("timerFactory");
            }

            this.m_registrarLocation = registrarLocation;
            // The channel is not null-checked; a null channel only fails later, when a heartbeat
            // calls Ping on it.
            this.m_channel = channel;
            this.m_timerFactory = timerFactory;
            this.m_workerStateCache = cache;
            // An empty or null friendly name falls back to the registrar location, so event log
            // entries always carry some controller label.
            if (string.IsNullOrEmpty(controllerName))
            {
                this.m_controllerName = this.m_registrarLocation;
            }
            else
            {
                this.m_controllerName = controllerName;
            }

            // Create the connection id for tracking
            RandomNumberGenerator rng = RandomNumberGenerator.Create();
            // Eight random bytes give sixteen hex characters, so two connections from the same
            // computer differ even when created in the same tick.
            byte[] bytes = new byte[8];
            rng.GetBytes(bytes);
            rng.Dispose();

            // The id has the form "<computer SID>:<16 hex digits>:<ticks>", e.g.
            // "S-1-5-21-...:0A1B2C3D4E5F6071:635000000000000000"; invariant culture keeps the hex
            // form the same on every locale.
            StringBuilder builder = new StringBuilder();
            builder.Append(cache.ADProvider.FindThisComputerSid());
            builder.Append(":");
            foreach (byte b in bytes)
            {
                builder.Append(b.ToString("X2", CultureInfo.InvariantCulture));
            }

            builder.Append(":");
            // Ticks come from the timer factory, not DateTime directly, so a test factory controls
            // this part of the id.
            builder.Append(timerFactory.Now.Ticks);

            this.m_connectionId = builder.ToString();
        }

        /// <summary>
        /// Occurs on a heartbeat failure.
        /// </summary>
        public event EventHandler HeartbeatFailure;

        #region IServerConnection implementation

        /// <summary>
        /// Gets the server connection id
        /// </summary>
        public string ConnectionId
        {
            get { return this.m_connectionId; }
        }

        /// <summary>
        /// Gets the registrar service endpoint location for this connection
        /// </summary>
        public string RegistrarLocation
        {
            get { return this.m_registrarLocation; }
        }

        /// <summary>
        /// Gets the channel proxy object
        /// </summary>
        public IRegistrar Channel
        {
            get { return this.m_channel; }
        }

        /// <summary>
        /// Starts a heartbeat operation
        /// </summary>
        /// <param name="intervalMillis">Timer period to use</param>
        /// <param name="id">cons. of ss. id and hashed pw</param>
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "System.InvalidOperationException.#ctor(System.String)")]
        public void StartHeartbeat(int intervalMillis, string id)
        {
            // Locking on this serialises start and stop, so two callers cannot both see a null
            // timer and create two heartbeats.
            lock (this)
            {
                if (this.m_timer != null)
                {
                    throw new InvalidOperationException("Heartbeat is already operational");
                }

                // Due time and period are both the interval, so the first ping is sent one
                // interval after start, not at once; the id passes through as the timer state to
                // SendHeartbeat.
                this.m_timer = this.m_timerFactory.CreateTimer(this.SendHeartbeat, id, intervalMillis, intervalMillis);
            }
        }

        /// <summary>
        /// Stops a heartbeat operation
        /// </summary>
        public void StopHeartbeat()
        {
            // Safe to call when no heartbeat is running; Dispose relies on this.
            lock (this)
            {
                if (this.m_timer != null)
                {
                    this.m_timer.Dispose();
                }

                // Clearing the field lets StartHeartbeat be called again after a stop.
                this.m_timer = null;
            }
        }
        #endregion

        #region IDisposable implmentation

        /// <summary>
        /// Execute dispose behavior for this object
        /// 
        /// This operation is called implicitly from the using block that surounds the
        /// server connection and allows for disposing of the connection.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Implement the disposal code for this object, at the server connection
        /// level.
        /// 
        /// This operation is called implicitly from the using block that surounds the
        /// server connection.
        /// </summary>
        /// <param name="disposing">track explicit or implicit disable</param>
        protected virtual void Dispose(bool disposing)
        {
            Log.TraceEntryExit("disposing server connection {0}", this.m_registrarLocation);
            // The m_disposed flag makes repeat calls a no-op, so the channel is closed at most
            // once.
            if (disposing && !this.m_disposed)
            {
                // The timer is stopped before the channel closes, so no new ping starts on a
                // channel that is being torn down.
                this.StopHeartbeat();
                // Only a WCF proxy implementing IClientChannel is closed; any other channel object
                // is left alone.
                IClientChannel clientChannel = this.m_channel as IClientChannel;
                if (clientChannel != null)
                {
                    try
                    {
                        // Close can throw on a faulted channel or a timeout; Abort then releases
                        // it without the graceful handshake so Dispose does not throw.
                        clientChannel.Close();
                    }
                    catch (CommunicationException e)
                    {
                        Log.TraceErr("Dispose of {0} failed: {1}", this.m_registrarLocation, e);
                        clientChannel.Abort();
                    }
                    catch (TimeoutException e)
                    {
                        Log.TraceErr("Dispose of {0} failed: {1}", this.m_registrarLocation, e);
                        clientChannel.Abort();
                    }
                }

                // Set only after the close attempt; an exception other than the two caught leaves
                // the flag false.
                this.m_disposed = true;
            }

            Log.TraceEntryExit("server connection {0} disposed", this.m_registrarLocation);
        }
        #endregion

        /// <summary>
        /// Implements the actual sending of a heartbeat
        /// 
        /// This code exits after invoking a registrar method that
        /// will log any failure or rejection, so we do not throw back to
        /// the timer thread, which could create havoc.
        /// </summary>
        /// <param name="state">Workstation id we are tracking</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to stop all IO type exceptions propagating")]
        private void SendHeartbeat(object state)
        {
            // Starts false so any exception path also counts as a failure and raises
            // HeartbeatFailure below.
            bool result = false;
            try
            {
                Reply reply = this.m_channel.Ping((string)state);
                result = reply.Result;
                if (!reply.Result)
                {
                    Log.TraceErr("Heartbeat to {0} rejected", this.m_registrarLocation);
                    // A rejection is logged per controller so that repeated rejections from one
                    // registrar group together.
                    this.m_workerStateCache.EventLogManager.DetectedWarning(EventLogGroup.PerControllerRegistration(this.m_registrarLocation), WorkerEvents.HeartbeatRejected, this.m_controllerName);
                    try
                    {
                        // On rejection the cached workstation state is dropped; a missing key just
                        // means nothing was cached, so it is ignored.
                        this.m_workerStateCache.DeleteData("Workstation.StateValues");
                    }
                    catch (System.Collections.Generic.KeyNotFoundException)
                    {
                    }
                }
            }
            catch (Exception e)
            {
                // Every exception is caught because this runs on a timer thread, where an
                // unhandled exception would end the process.
                Log.TraceErr("Heartbeat to {0} failed: {1}", this.m_registrarLocation, e);
                this.m_workerStateCache.EventLogManager.DetectedWarning(EventLogGroup.PerControllerRegistration(this.m_registrarLocation), WorkerEvents.HeartbeatFailed, this.m_controllerName, e.Message, e.GetType());
            }

            if (!result)
            {
                // Raised for both a rejection and a failed call; the handler is not guarded, so an
                // exception from a subscriber reaches the timer thread. The delegate is read once,
                // so a subscriber leaving meanwhile cannot leave it null at the call.
                EventHandler heartbeatFailure = HeartbeatFailure;
                if (heartbeatFailure != null)
                {
                    heartbeatFailure(this, new EventArgs());
                }
            }
        }
    }
}
