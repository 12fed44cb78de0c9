namespace Obrotro.Euem.Sems.Library
{
    using System;
    using System.IO;
    using System.Text;
    using System.Threading;
    using System.Collections.Generic;
    using Obrotro.Euem.Sems.ComLibrary;
    using Obrotro.Euem.Sems.Library.Tracing;

    /// <summary>
    /// Support class for the process notification driver, a.k.a. CTXRMPN.SYS.
    /// </summary>
    internal class ProcessNotificationSupport : IProcessNotificationSupport, IDisposable
    {
        /// <summary>
        /// The filename for the driver interface.
        /// </summary>
        public const string ProcessNotificationDriverName = @"\\.\CtxRMPN";

        /// <summary>
        /// The size of the buffer we hand to the driver.
        /// </summary>
        private const int DriverBufferSize = 32768;

        #region IOCTL code constants

        private const int METHOD_BUFFERED = 0;
        private const int METHOD_IN_DIRECT = 1;
        private const int METHOD_OUT_DIRECT = 2;
        private const int METHOD_NEITHER = 3;
        private const int FILE_ANY_ACCESS = 0;
        private const int FILE_SPECIAL_ACCESS = 0;
        private const int FILE_READ_ACCESS = 1;
        private const int FILE_WRITE_ACCESS = 2;
        private const int RM_PN_DRIVER_ID = 0x00008123;
        private const int IDX_REGISTER_FOR_NOTIFICATIONS = 2048;
        private const int IDX_GETPATH_FOR_PID = 2049;
        private const int IDX_START_COLLECTING = 2050;
        private const int IDX_STOP_COLLECTING = 2051;
        private const int IDX_FINISHED_WITH_PIDS = 2052;

        #endregion

        #region Process actions

        /// <summary>
        /// The driver is telling us that a process has terminated.
        /// </summary>
        public const int PROC_TERMINATED = 0;

        /// <summary>
        /// The driver is telling us that a new process has appeared.
        /// </summary>
        public const int PROC_STARTED = 1;

        /// <summary>
        /// The driver is telling us that we may no longer want to hear about exits from
        /// these processes. No longer used.
        /// </summary>
        public const int PROC_DEREF = 2;

        #endregion

        #region Internal stuff

        /// <summary>
        /// The stream onto which we query the driver.
        /// </summary>
        private Stream stream;

        /// <summary>
        /// External support.
        /// </summary>
        private IDeviceExternalSupport deviceSupport;

        /// <summary>
        /// The object factory.
        /// </summary>
        private ISemsObjectFactory objectFactory;

        /// <summary>
        /// The reader thread.
        /// </summary>
        private Thread readerThread;

        /// <summary>
        /// Whether the reader thread is running.
        /// </summary>
        private volatile bool readerThreadRunning;

        /// <summary>
        /// An interface for accessing the tree of processes structure represented by the driver.
        /// </summary>
        private ISemsProcessTree processTree;

        /// <summary>
        /// The trace component.
        /// </summary>
        private ISemsTrace trace;

        /// <summary>
        /// An event the reader thread fires once it is ready.
        /// </summary>
        private EventWaitHandle readerThreadStartedEvent;

        /// <summary>
        /// An event that is set when a BeginRead completes.
        /// </summary>
        private EventWaitHandle readerThreadReadReadyEvent;

        /// <summary>
        /// The path mapper.
        /// </summary>
        private ISemsProcessPathMapper pathMapper;

        /// <summary>
        /// An object to protect the readerThreadReadReadyEvent from being closed and accessed at the same time.
        /// </summary>
        private Object lockObject;

        // A Obrotro.Euem.Sems.ComLibrary.ISessionManager instance 
        // Used to get server startup metrics during explorer.exe launch 
        private ISessionManager comInstance;

        #endregion

        /// <summary>
        /// Creates a process notification support object.
        /// </summary>
        /// <param name="factory">The SEMS object factory</param>
        /// <param name="deviceSupport">Support for communication with the CTXRMPN.SYS driver</param>
        /// <param name="comInstance">SEMS Com interface instance</param>
        internal ProcessNotificationSupport(ISemsObjectFactory factory, IDeviceExternalSupport deviceSupport, ISessionManager comInstance)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }
            if (deviceSupport == null)
            {
                throw new ArgumentNullException("deviceSupport");
            }
            if(comInstance ==null)
            {
              throw new ArgumentNullException("comInstance"); 
            }
            lockObject = new Object();
            objectFactory = factory;
            trace = factory.CreateISemsTrace();
            this.deviceSupport = deviceSupport;
            this.comInstance = comInstance;
            processTree = factory.CreateISemsProcessTree();
            readerThreadStartedEvent = new ManualResetEvent(false);
            readerThreadReadReadyEvent = new AutoResetEvent(false);
            // Any explorer launch the tree reports is forwarded to ExplorerEventHandler, so that
            // session startup metrics are recorded.
            processTree.RegisterForExplorerNotification(new EventHandler<SemsExplorerLaunchEventArgs>(ExplorerEventHandler));
        }

        /// <summary>
        /// Records the launch start of explorer in the server startup metrics of its session.
        /// </summary>
        /// <param name="sender">The sender of the notification</param>
        /// <param name="args">The explorer process and session details</param>
        internal void ExplorerEventHandler(object sender, SemsExplorerLaunchEventArgs args)
        {       
            trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.Startup, "Notified of explorer start, process Id={0}, session={1}", args.ExplorerProcessId, args.SessionId);
            // The metrics object for the session is looked up by session id and winstation name.
            // The launch start time is the current tick count, which is truncated to an unsigned
            // value.
            IServerStartupMetrics serverStartupMetrics = comInstance.ServerStartupMetrics((int)args.SessionId, comInstance.GetWinstationNameForSession(args.SessionId));
            serverStartupMetrics.RecordApplicationLaunchStart(args.ExplorerProcessId, null, (uint)Environment.TickCount);
        }
        /// <summary>
        /// Callback for when the driver read completes, just flips the readerThreadReadReadyEvent.
        /// </summary>
        /// <param name="ar">The async result</param>
        private void readCallback(IAsyncResult ar)
        {
            // The lock keeps the event from being closed by Dispose while a late read completion
            // is still setting it. After Dispose the field is null and the signal is dropped.
            lock (lockObject)
            {
                if (readerThreadReadReadyEvent != null)
                {
                    readerThreadReadReadyEvent.Set();
                }
            }
        }

        /// <summary>
        /// The body of the reader thread.
        /// </summary>
        private void readerThreadBody()
        {
            trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated, "Started notification driver reader thread");
            try
            {
                byte[] bigBuffer = new byte[DriverBufferSize];
                MemoryStream memStream;
                BinaryReader reader;
                memStream = new MemoryStream(bigBuffer);
                reader = new BinaryReader(memStream, Encoding.Unicode);
                readerThreadRunning = true;
                readerThreadStartedEvent.Set();
                while (readerThreadRunning)
                {
                    int bytesRead = 0;

                    IAsyncResult asyncResult = stream.BeginRead(bigBuffer, 0, DriverBufferSize, new AsyncCallback(readCallback), null);
                    // The callback sets the auto-reset event whenever a read completes, and
                    // StopDeviceReader sets it to wake this loop. Checking IsCompleted again
                    // guards against a signal left over from an earlier read.
                    while (readerThreadRunning && !asyncResult.IsCompleted)
                    {
                        readerThreadReadReadyEvent.WaitOne();
                    }
                    // If the loop ended because of a stop request, EndRead is skipped and
                    // bytesRead stays 0. Nothing is parsed and the outer loop then ends.
                    if (asyncResult.IsCompleted)
                    {
                        bytesRead = stream.EndRead(asyncResult);
                    }
                    trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated, 
                        "Read {0} bytes from the driver", bytesRead);
                    MemoryStream deadPids = new MemoryStream();
                    BinaryWriter deadPidsWriter = new BinaryWriter(deadPids);
                    memStream.Seek(0, SeekOrigin.Begin);
                    // Only the bytes returned by this read are parsed. The buffer is reused, so
                    // anything past bytesRead is left over from an earlier read.
                    while (memStream.Position < bytesRead)
                    {
                        // Each record starts with an action code, and the fields that follow
                        // depend on it. An unrecognised code leaves its fields unread, so the next
                        // read starts in the wrong place within the buffer.
                        int action = reader.ReadInt32();
                        trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated, 
                            "Read of action got {0}", action);
                        switch (action)
                        {
                            case PROC_STARTED:
                                {
                                    uint procId = reader.ReadUInt32();
                                    uint parentProcId = reader.ReadUInt32();
                                    // The driver sends the path length in bytes, including the
                                    // terminating null. Halving it gives a count of UTF-16
                                    // characters, and the string below drops the last one, the
                                    // null. A zero length would make the string length negative
                                    // and throw.
                                    int pathLenChars = reader.ReadInt16() / 2;
                                    char[] pathChars = reader.ReadChars(pathLenChars);
                                    // The trailing null character is left out of the path here.
                                    string path = new string(pathChars, 0, pathLenChars-1);
                                    trace.WriteLine(SemsTraceComponent.ProcessNotification, 
                                        SemsTraceMetric.NotMetricRelated,
                                        "Driver notified process {0} started, parent {1}, path {2} (len {3})", 
                                        procId, 
                                        parentProcId,
                                        path,
                                        pathLenChars-1);
                                    try
                                    {
                                        // The tree is locked because the reader thread changes it
                                        // while the query methods read it from other threads.
                                        lock (processTree)
                                        {
                                            processTree.AddProcess(procId, parentProcId, path);
                                        }
                                    }
                                    catch (EuemInvalidProcessNotificationCookieException e)
                                    {
                                        trace.WriteLine(SemsTraceComponent.ProcessNotification,
                                            SemsTraceMetric.NotMetricRelated,
                                            "EuemInvalidProcessNotificationCookieException caught: {0}", e);
                                    }
                                    break;
                                }
                            case PROC_TERMINATED:
                                {
                                    uint procId = reader.ReadUInt32();
                                    trace.WriteLine(SemsTraceComponent.ProcessNotification, 
                                        SemsTraceMetric.NotMetricRelated,
                                        "Driver notified process {0} terminated", 
                                        procId);
                                    lock (processTree)
                                    {
                                        processTree.ProcessDied(procId);
                                    }
                                    // Terminated process ids are gathered for this batch and
                                    // handed back to the driver together after parsing.
                                    deadPidsWriter.Write(procId);
                                    break;
                                }
                            default:
                                {
                                    trace.WriteLine(SemsTraceComponent.ProcessNotification,
                                        SemsTraceMetric.NotMetricRelated,
                                        "Unrecognised action code {0} read from the driver", action);
                                    break;
                                }
                        }
                    }
                    // The driver is told which pids are finished with only when at least one
                    // process ended during this read.
                    if (deadPids.Length > 0)
                    {
                        deviceSupport.IOControl(stream, CtlCode(RM_PN_DRIVER_ID, IDX_FINISHED_WITH_PIDS, METHOD_BUFFERED, FILE_ANY_ACCESS), deadPids.ToArray(), null);
                    }
                }
            }
            catch (Exception x)
            {
                trace.WriteLine(SemsTraceComponent.ProcessNotification,
                    SemsTraceMetric.NotMetricRelated,
                    "Exception while reading from the driver: {0}", x);
            }
            finally
            {
                try
                {
                    // Collecting is stopped whichever way the loop ends, including after an
                    // exception.
                    deviceSupport.IOControl(stream, CtlCode(RM_PN_DRIVER_ID, IDX_STOP_COLLECTING, METHOD_BUFFERED, FILE_ANY_ACCESS), null, null);
                }
                catch (IOException)
                {
                    trace.WriteLine(SemsTraceComponent.ProcessNotification,
                        SemsTraceMetric.NotMetricRelated,
                        "Failed IDX_STOP_COLLECTING ioctl, probably because we already stopped collecting");

                }
                // The started event is also set here so that StartDeviceReader does not wait
                // forever if the thread fails before it could set the event itself.
                readerThreadStartedEvent.Set();
            }
            trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated, "Finished notification driver reader thread");
        }

        #region IProcessNotificationSupport Members

        /// <summary>
        /// Gets the executable paths for the tree of processes of which the specified one is a member.
        /// </summary>
        /// <param name="processId">The process id of one process in the tree</param>
        /// <returns>The list of paths of the executables, mapping any NTOS paths into Win32 paths</returns>
        public IList<string> GetProcessExecutionPaths(uint processId)
        {
            // The path mapper is only created in StartDeviceReader, so queries are refused until
            // the reader has started.
            if (readerThread == null)
            {
                throw new InvalidOperationException("Reader thread is not running");
            }
            List<string> paths;
            lock (processTree)
            {
                IList<string> treePaths = processTree.GetTreePaths(processId);
                paths = new List<string>(treePaths.Count);
                foreach (string path in treePaths)
                {
                    // Each path is converted to its mapped form, and the raw path is kept when
                    // MapPath returns null.
                    string value = pathMapper.MapPath(path);
                    if (value == null)
                    {
                        value = path;
                    }
                    paths.Add(value);
                }
                trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.NotMetricRelated, 
                    "Found {0} execution paths for the tree of processes ending with process {1}", 
                    paths.Count, processId);
            }
            return paths;
        }

        /// <summary>
        /// Gets the first executable path of the tree of processes of which the specified one is a member.
        /// </summary>
        /// <param name="processId">The process id of one process in the tree</param>
        /// <returns>The path of the executable, mapping any NTOS path into a Win32 path, or null if there is none</returns>
        public string GetDirectProcessExecutionPath(uint processId)
        {
            if (readerThread == null)
            {
                throw new InvalidOperationException("Reader thread is not running");
            }
            string mappedPath = null;
            lock (processTree)
            {
                IList<string> treePaths = processTree.GetTreePaths(processId); 
                // An empty tree gives null rather than throwing.
                if (treePaths.Count > 0)
                {
                  mappedPath = pathMapper.MapPath(treePaths[0]); 
                  if (mappedPath == null)
                  {
                    mappedPath = treePaths[0];   
                  }
                }
            }
            return mappedPath;
        }

        /// <summary>
        /// Starts the reader thread.
        /// </summary>
        public void StartDeviceReader()
        {
            if (readerThread != null)
            {
                throw new InvalidOperationException("Reader thread is already started");
            }
            pathMapper = objectFactory.CreateISemsProcessPathMapper();
            pathMapper.Initialize();
            stream = deviceSupport.OpenDevice(ProcessNotificationDriverName);
            if (stream == null)
            {
                throw new IOException(@"failed to open device \\.\CtxRMPN");
            }
            {
                MemoryStream memStream;
                BinaryWriter writer;
                memStream = new MemoryStream();
                writer = new BinaryWriter(memStream);
                // The registration request is a single 32-bit integer with the value 1.
                writer.Write(1);
                deviceSupport.IOControl(stream, CtlCode(RM_PN_DRIVER_ID, IDX_REGISTER_FOR_NOTIFICATIONS, METHOD_BUFFERED, FILE_ANY_ACCESS), memStream.ToArray(), null);
            }
            try
            {
                // An IOException here is treated as "already collecting", and startup goes on.
                deviceSupport.IOControl(stream, CtlCode(RM_PN_DRIVER_ID, IDX_START_COLLECTING, METHOD_BUFFERED, FILE_ANY_ACCESS), null, null);
            }
            catch (IOException)
            {
                trace.WriteLine(SemsTraceComponent.ProcessNotification,
                    SemsTraceMetric.NotMetricRelated,
                    "Failed IDX_START_COLLECTING ioctl, probably due to already collecting");
            }
            readerThread = new Thread(new ThreadStart(readerThreadBody));
            readerThread.Name = "Process Notification Reader";
            readerThread.Start();
            // This returns only once the reader thread has signalled, either from its loop or from
            // its finally block.
            readerThreadStartedEvent.WaitOne();
        }

        /// <summary>
        /// Stops the reader thread.
        /// </summary>
        public void StopDeviceReader()
        {
            if (readerThread != null)
            {
                // Clearing the flag and then setting the event wakes the reader out of its wait,
                // so Join can return. The device is closed only after the thread has exited.
                readerThreadRunning = false;
                readerThreadReadReadyEvent.Set();
                readerThread.Join();
                readerThread = null;
                deviceSupport.CloseDevice(stream);
                stream = null;
            }
        }

        /// <summary>
        /// Registers to be advised of the child processes created by the indicated process.
        /// </summary>
        /// <param name="cookie">A cookie to be used to deregister for child process notifications</param>
        /// <param name="parentProcessId">The ID of the process</param>
        /// <param name="newChildHandler">A delegate to be called when a child process is created by the indicated process</param>
        public void RequestNewChildCallbacks(uint cookie, uint parentProcessId, EventHandler<SemsNewChildProcessEventArgs> newChildHandler)
        {
            if (newChildHandler == null)
            {
                throw new ArgumentNullException("newChildHandler");
            }
            trace.WriteLine(SemsTraceComponent.ProcessNotification, SemsTraceMetric.Startup, "RequestNewChildCallbacks for process {0}", parentProcessId);
            processTree.RegisterForNewChildProcessNotification(cookie, parentProcessId, newChildHandler);
        }

        /// <summary>
        /// Deregisters from child process creation notifications.
        /// </summary>
        /// <param name="cookie">The cookie used when registering for notifications previously</param>
        public void SuppressNewChildCallbacks(uint cookie)
        {
            processTree.DeregisterForAllNewChildProcessNotification(cookie);
        }

        /// <summary>
        /// Sets the session number for a process.
        /// </summary>
        /// <param name="processId">The process number</param>
        /// <param name="sessionId">The session number</param>
        public void SetProcessSession(uint processId, uint sessionId)
        {
            // Under the lock the reader thread holds while it adds and removes processes.
            lock (processTree)
            {
                processTree.SetProcessSession(processId, sessionId);
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Releases the unmanaged resources used by an instance of the ProcessNotificationSupport object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the unmanaged resources used by an instance of the ProcessNotificationSupport object.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // The reader is stopped before the events are closed, because the reader thread waits
            // on them.
            StopDeviceReader();

            if (readerThreadStartedEvent != null)
            {
                readerThreadStartedEvent.Close();
                readerThreadStartedEvent = null;
            }
            lock (lockObject)
            {
                if(readerThreadReadReadyEvent != null)
                {
                   readerThreadReadReadyEvent.Close();
                   readerThreadReadReadyEvent = null;
                }
            }
        }

        #endregion

        #region Private helper methods

        /// <summary>
        /// Builds a Windows device I/O control code: device type in the top 16 bits, access in bits
        /// 14-15, function in bits 2-13 and transfer method in the low two bits. For example,
        /// device 0x8123 with function 2048, buffered and any access, gives 0x81232000.
        /// </summary>
        private static uint CtlCode(uint deviceType, uint function, uint bufferMethod, uint access)
        {
            return (deviceType << 16) | (access << 14) | (function << 2) | bufferMethod;
        }
#endregion

    }
}
