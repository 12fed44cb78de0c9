using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace Obrotro.Cds.CdsUtilities.EventLogManagement
{
    /// <summary>
    /// Implements a work item manager that allows timed event log work items to be scheduled and processed
    /// on a single background thread which blocks until the first available work item expires and is due
    /// to be processed
    /// </summary>
    public class TimedEventLogWorkItemManager : ITimedEventLogWorkItemManager, IDisposable
    {
        #region Fields

        /// <summary>
        /// A timespan used to calculated the minimum thread callback to process timed work items
        /// </summary>
        private static readonly TimeSpan minWakeupTimePeriod = TimeSpan.FromSeconds(1);
        /// <summary>
        /// A collection of timed event log work items, this collection is only ever accessed
        /// on the main background thread which blocks whilst no items are scheduled for processing until the 
        /// expiry of the first event log timed work item.
        /// </summary>
        private Dictionary<object, TimedEventLogWorkItem> m_workItems = new Dictionary<object, TimedEventLogWorkItem>();

        /// <summary>
        /// Background synchronisation resource for safely accessing and updating the timed event log work items
        /// collection from the background thread and public apis
        /// </summary>
        private object m_syncLock = new object();
        /// <summary>
        /// Event which is used to indicate that a work item with a shorter timeout has been scheduled,
        /// this required the background thread to reschedule itself 
        /// </summary>
        private AutoResetEvent m_workItemDueEvent = new AutoResetEvent(false);
        /// <summary>
        /// Event signalled when the background thread goes to sleep
        /// </summary>
        private AutoResetEvent m_threadSleepingEvent = new AutoResetEvent(false);
        /// <summary>
        /// The actual background thread which takes care of timed event log work items
        /// </summary>
        private Thread m_processWorkItemThread;
        /// <summary>
        /// true if the background thread is terminating
        /// </summary>
        private bool isTerminating;
        /// <summary>
        /// Reference to the EventLogManager for which we are handling work items
        /// </summary>
        private IEventLogManager m_eventLogManager;
        /// <summary>
        /// Factory class for generating timer mechanisms which allow the background thread to sleep for
        /// periods of time
        /// </summary>
        private ITimerFactory m_timerFactory;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructs a new work item manager for the specified event log manager
        /// </summary>
        /// <param name="manager">The event log manager for which to process work items</param>
        public TimedEventLogWorkItemManager(IEventLogManager manager)
            : this(manager, new Win32TimerFactory())
        { }
        /// <summary>
        /// Constructs a new work item manager for the specified event log manager with an
        /// optionally specified timer factory.
        /// </summary>
        /// <param name="manager">The event log manager for which to process work items</param>
        /// <param name="timerFactory">The timer manager to employ for us to block until the start of the next
        /// work item</param>
        internal TimedEventLogWorkItemManager(IEventLogManager manager, ITimerFactory timerFactory)
        {
            this.m_eventLogManager = manager;
            // Start background thread
            this.m_processWorkItemThread = new Thread(ProcessWorkItemThreadBody);
            this.m_processWorkItemThread.Name = "TimeedEventLogWorkItemManager Processing Thread";

            this.m_timerFactory = timerFactory;
            // Not a background thread by default, so the process cannot exit until Dispose stops
            // this thread.
            this.m_processWorkItemThread.Start();
        }

        #endregion

        #region Properties
        /// <summary>
        /// Returns a wait handle that is used to determine when our background thread is sleeping.
        /// This is currently used in the unit tests to figure out when the background thread has
        /// actually gone into sleep mode after having processed work items.
        /// </summary>
        internal WaitHandle ThreadSleepingHandle
        {
            get
            {
                return m_threadSleepingEvent;
            }
        }
        #endregion

        #region ITimedEventLogWorkItemManager Members
        /// <summary>
        /// Adds or updates a timed event work item for an event group
        /// </summary>
        /// <param name="workItem">The work item id to use for the action handler</param>
        public void AddOrUpdateTimedWorkItem(TimedEventLogWorkItem workItem)
        {
            lock (m_syncLock)
            {
                // The key is the group id or the cleanup key. A new item with the same key
                // replaces the pending one, which is how timers are pushed back.
                if (!m_workItems.ContainsKey(workItem.Key))
                {
                    m_workItems.Add(workItem.Key, workItem);
                }
                else
                {
                    m_workItems[workItem.Key] = workItem;
                }
            }
            // The signal is raised outside the lock so the thread can recompute its next wake
            // time. An earlier item must not wait for the later sleep to end.
            m_workItemDueEvent.Set();
        }

        #endregion

        #region Methods - Private
        /// <summary>
        /// Background tread implementation which forever processes work items until object is disposed
        /// </summary>
        [SuppressMessage("Microsoft.Design","CA1031:DoNotCatchGeneralExceptionTypes",
            Justification="Do not want any unhandled excpetion in the event handler to kill the program")]
        void ProcessWorkItemThreadBody()
        {
            // isTerminating is a plain bool set from another thread. Exit relies on the wake
            // signal that Dispose raises.
            while (!isTerminating)
            {
                List<TimedEventLogWorkItem> expiredWorkItems = new List<TimedEventLogWorkItem>();
                DateTime nextExpiryTime = DateTime.MaxValue;
                DateTime now = m_timerFactory.Now;
                lock (m_syncLock)
                {
                    foreach (object key in m_workItems.Keys)
                    {
                        TimedEventLogWorkItem workItem = m_workItems[key];
                        if (now >= workItem.FireTime)
                        {
                            expiredWorkItems.Add(workItem);
                        }
                        else if (nextExpiryTime > workItem.FireTime)
                        {
                            nextExpiryTime = workItem.FireTime;
                        }
                    }

                    foreach (TimedEventLogWorkItem expiredItem in expiredWorkItems)
                    {
                        // Items are removed before their actions run, so an action that re-adds
                        // its own key, as the daily cleanup does, is kept for the next pass.
                        m_workItems.Remove(expiredItem.Key);
                    }
                }

                foreach (TimedEventLogWorkItem expiredItem in expiredWorkItems)
                {
                    try
                    {
                        // Actions run outside m_syncLock so that they can call
                        // AddOrUpdateTimedWorkItem without blocking on that lock.
                        expiredItem.Action(expiredItem.Key, this.m_eventLogManager);
                    }
                    catch (Exception e)
                    {
                        Log.TraceErr("An error has occured while processing timed event log message event {0}, {1}", expiredItem, e);
                    }
                }
                
                // When no items remain, nextExpiryTime stays at MaxValue and the difference is
                // very large, which leads to the infinite wait below.
                TimeSpan timeToSleep = nextExpiryTime - now;
                if (timeToSleep < minWakeupTimePeriod)
                {
                    timeToSleep = minWakeupTimePeriod;
                }

                // can't pass a timespan representing > ~33 years, default to sleeping indefinetly.
                int timeToSleepMs;
                if (timeToSleep.TotalMilliseconds > Int32.MaxValue)
                {
                    // An infinite wait, so only the due event can wake the thread.
                    timeToSleepMs = Timeout.Infinite;
                }
                else
                {
                    timeToSleepMs = (int)timeToSleep.TotalMilliseconds;
                }


                // This will return when workItemDueEvent is fired, or TimeToSleepMs has passed.
                // Since WaitOne can spuriously return, this method may return when there are further
                // tasks to process, so we have to check back in the list again, and if the workItemDueEvent is
                // false, then sleep for the remaining amount of time.
                this.m_timerFactory.SignalAndWait(m_threadSleepingEvent, m_workItemDueEvent, timeToSleepMs);
            }
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Standard dispose method
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Virtual dispose method
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Tell background thread to terminate and wakeit up
                isTerminating  = true;

                if (this.m_processWorkItemThread != null)
                {
                    // The wake signal lets the loop see isTerminating without waiting out a long
                    // or infinite sleep.
                    m_workItemDueEvent.Set();
                    // Join blocks until any running action finishes. Disposing from inside an
                    // action would deadlock.
                    this.m_processWorkItemThread.Join();
                    this.m_processWorkItemThread = null;
                }

                if (this.m_workItemDueEvent != null)
                {
                    this.m_workItemDueEvent.Set();
                    this.m_workItemDueEvent.Close();
                    this.m_workItemDueEvent = null;
                }

                if (this.m_threadSleepingEvent != null)
                {
                    this.m_threadSleepingEvent.Set();
                    this.m_threadSleepingEvent.Close();
                    this.m_threadSleepingEvent = null;
                }
            }
        }
        #endregion
    }
}
