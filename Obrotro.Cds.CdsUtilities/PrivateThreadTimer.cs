using System;
using System.Threading;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;

namespace Obrotro.Cds.CdsUtilities
{
    /// <summary>
    /// Provides a timer that runs on its own thread and raises an event each tick.
    /// </summary>
    public class PrivateThreadTimer : ISimpleTimer, IDisposable
    {
        /// <summary>
        /// The timer owns a dedicated thread and raises Ticked on it, not on a pool thread. The
        /// first tick fires immediately on Start, and then once per interval.
        /// </summary>
        private Thread m_thread;
        private int m_interval;

        private bool m_started;

        private object m_stateSyncObj;
        private AutoResetEvent m_stoppedEvent;

        private string m_name;

        #region [Events]

        /// <summary>
        /// Notifies subscribers that between each interval that the timer has been marked as Started.
        /// </summary>
        public event EventHandler Ticked;

        #endregion

        #region [PrivateThreadTimer Class Constructors/Destructor]

        /// <summary>
        /// Creates an ISimpleTimer instance that is marked with a human-readable name.
        /// </summary>
        /// <param name="timerName">The name of the timer instance.</param>
        public PrivateThreadTimer(string timerName)
            : this(timerName, Timeout.Infinite)
        {
        }

        /// <summary>
        /// Creates an ISimpleTimer instance that is marked with a human-readable name and has a 
        /// configured interval.
        /// </summary>
        /// <param name="timerName">The name of the timer instance.</param>
        /// <param name="interval">The number of milliseconds between each timer tick.</param>
        public PrivateThreadTimer(string timerName, int interval)
        {
            this.Interval = interval;
            m_stateSyncObj = new object();
            m_stoppedEvent = new AutoResetEvent(false);
            m_name = timerName;
        }

        #endregion

        #region [Private Methods]

        [SuppressMessage("Microsoft.Design","CA1031:DoNotCatchGeneralExceptionTypes", Justification="Do not want any failure in the event handler to kill the controller service")]
        private void TimerThreadBody()
        {
            // m_started and m_thread are read without the lock. Stop clears them and then signals
            // the event, so the loop ends after the current handler and wait finish; a handler
            // that stops the timer, or restarts it on a new thread, ends it without the wait.
            while (m_started && m_thread == Thread.CurrentThread)
            {
                try
                {
                    // Ticked is read twice without a local copy, so a handler removed between the
                    // check and the call could cause a NullReferenceException. The catch below
                    // would log it.
                    if (Ticked != null)
                    {
                        Ticked(this, new EventArgs());
                    }
                }
                catch (Exception e)
                {
                    Log.TraceErr("An exception was thrown in the event handler for PrivateThreadTimer: {0}", e);
                }

                // Wait until "stop" has been called or until the specified interval has elapsed.
                if (m_thread == Thread.CurrentThread)
                {
                    m_stoppedEvent.WaitOne(m_interval, false);
                }
            }
        }

        #endregion

        #region [Public Methods]

        /// <summary>
        /// Mark the timer as started.
        /// </summary>
        public void Start()
        {
            Log.TraceEntryExit("PrivateThreadTimer.Start - entry");
            
            lock (m_stateSyncObj)
            {
                // Start is idempotent: a second call while running starts no second thread.
                if (!m_started)
                {
                    m_started = true;
                    m_thread = new Thread(new ThreadStart(TimerThreadBody));
                    // The thread name is only for diagnostics; a null or empty timer name falls
                    // back to a fixed label.
                    m_thread.Name = string.Format(CultureInfo.InvariantCulture, "{0} Thread", (string.IsNullOrEmpty(m_name)) ? "Unnamed Timer" : m_name);
                    m_thread.Start();
                }
            }

            Log.TraceEntryExit("PrivateThreadTimer.Start - exit");
        }

        /// <summary>
        /// Mark the timer as stopped.
        /// </summary>
        /// <remarks>If the timer was not started, calling Stop has no effect.</remarks>
        public void Stop()
        {
            Log.TraceEntryExit("PrivateThreadTimer.Stop - entry");
            
            Thread stoppedThread = null;
            lock (m_stateSyncObj)
            {
                if (m_started)
                {
                    m_started = false;
                    m_stoppedEvent.Set();   // preempt Interval, so thread will stop ASAP
                    stoppedThread = m_thread;
                    m_thread = null;        // reset thread
                }
            }

            // Joined outside m_stateSyncObj, so a Ticked handler can call Start or Stop meanwhile,
            // and not from the timer's own thread, which cannot wait for itself to end.
            if (stoppedThread != null && stoppedThread != Thread.CurrentThread)
            {
                stoppedThread.Join();        // wait for thread to end gracefully
            }

            Log.TraceEntryExit("PrivateThreadTimer.Stop - exit");
        }

        #endregion

        #region [Public Properties]

        /// <summary>
        /// Gets and sets the configured interval (in milliseconds).
        /// </summary>
        /// <remarks>Negative values mean an infinite interval.</remarks>
        public int Interval
        {
            get
            {
                return m_interval;
            }

            set
            {
                m_interval = value;
                // Any negative value becomes Timeout.Infinite (-1), which WaitOne treats as
                // infinite; for example, -500 is stored as -1. A new value takes effect from the
                // next wait.
                if (m_interval < 0)
                {
                    m_interval = Timeout.Infinite;
                }
            }
        }

        #endregion

        #region [IDisposable Interface Implementation]

        /// <summary>
        /// Releases resources associated with the object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region [IDisposable Interface Implementation Helper Methods]

        /// <summary>
        /// Releases resources associated with the object.
        /// </summary>
        /// <param name="disposing">
        /// <para>True if disposed from outside a 'finalize'.</para>
        /// <para>False if disposed from within a 'finalize'.</para>
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stop must run before the event is closed, or the timer thread could wait on a
                // disposed handle.
                this.Stop();
                if (m_stoppedEvent != null)
                {
                    m_stoppedEvent.Close();
                    m_stoppedEvent = null;
                }
            }

            // there are no unmanaged resources to release, but
            // if we add them, they need to be released here.
        }

        #endregion
    }

}
