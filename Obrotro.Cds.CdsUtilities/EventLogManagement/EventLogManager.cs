using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Obrotro.Cds.CdsUtilities.EventLogManagement
{
    /// <summary>
    /// Exposes api's for handling nteventlogs.  Allows the logging of messages while also enabling the 
    /// grouping of events and the application of messages suppression behaviours to those event groups.
    /// </summary>
    public class EventLogManager : IDisposable, IEventLogManager
    {
        #region Fields
        /// <summary>
        /// Used to protect the event log groups and the dynamic event log create handlers from thread issues
        /// </summary>
        private object m_eventLogGroupLock = new object();
        /// <summary>
        /// Key into the timed event log work items for daily event log cleanups
        /// </summary>
        private const string c_cleanUpEventLogWorkItemKey = "CLEAN UP STALE EVENT GROUP";
        /// <summary>
        /// every day, we clean up the event group which has not been used in the last day.
        /// </summary>
        private const int c_staleDynamicGroupClearIntervalInDay = 1;
        /// <summary>
        /// Our storage collection for event log groups
        /// </summary>
        private Dictionary<string, EventLogGroup> m_eventLogGroups;
        /// <summary>
        /// Our dictionary of handlers used to dynamically create event log groups
        /// </summary>
        private Dictionary<string, CreateEventLogGroupHandler> m_dynamicEventLogCreateHandlers;

        /// <summary>
        /// Our work item manager provides a mechanism for timed work item processing
        /// such as logging a message after a period of time or enabling / disabling throttles
        /// etc ...
        /// </summary>
        private ITimedEventLogWorkItemManager m_timedEventLogWorkItemManager;
        /// <summary>
        /// Our source or wrapper around a nteventlog.  Facilitates logging windows events or mocking the
        /// event log for unit tests
        /// </summary>
        private INTEventLog m_eventLog;
        #endregion

        #region Constructors And Intialisers
        /// <summary>
        /// Represents the main point of entry for our event logging framework.
        /// Only for use in tests for constructing an event log manager for a mock out nt event log and
        /// mock out the timer, using this at the moment for mocking nt event log by tests
        /// </summary>
        /// <param name="eventLog"></param>
        /// <param name="timedManager"></param>
        internal EventLogManager(INTEventLog eventLog, ITimedEventLogWorkItemManager timedManager)
        {
            // The timed manager is supplied already built here, so the first cleanup item is
            // queued on whatever instance the caller passed in, including a test double.
            this.Initialise(eventLog, timedManager);
        }

        /// <summary>
        /// Represents the main point of entry for our event logging framework
        /// </summary>
        /// <param name="eventSource">Application name or func area of the service to log as</param>
        public EventLogManager(string eventSource)
        {
            // The work item manager receives this instance before Initialise runs, and its
            // background thread starts inside its constructor. Fields are therefore assigned after
            // that thread is already running.
            this.Initialise(new NTEventLog(eventSource), new TimedEventLogWorkItemManager(this));
        }

        /// <summary>
        /// Initialises the relevant resources for the class
        /// </summary>
        /// <param name="eventLog"></param>
        /// <param name="timedManager"></param>
        private void Initialise(INTEventLog eventLog, ITimedEventLogWorkItemManager timedManager)
        {
            // Both dictionaries must exist before RemoveStaleDynamicGroup runs below, because it
            // locks and walks m_eventLogGroups.
            this.m_eventLogGroups = new Dictionary<string, EventLogGroup>();
            this.m_dynamicEventLogCreateHandlers = new Dictionary<string, CreateEventLogGroupHandler>();
            this.m_eventLog = eventLog;
            this.m_timedEventLogWorkItemManager = timedManager;
            // Calling the cleanup handler directly seeds the self-rescheduling daily work item. On
            // an empty manager nothing is removed, and the next run is queued for one day from
            // now.
            this.RemoveStaleDynamicGroup(c_cleanUpEventLogWorkItemKey, this);
        }

        #endregion

        #region Methods - Public
        /// <summary>
        /// Allows a new event group to be registered with the specified behaviours which will be applied to
        /// any event that is logged against the specified groupId.
        /// An event group is bascially a definition of the message suppression rules that apply to a
        /// specific type of event.  To log the event details after determining which message suppression
        /// logic should be applied to the the event, you use the one of the DetectedXXX overloaded
        /// methods which take an event group Id as a parameter.
        /// </summary>
        /// <param name="groupId">Group identifier for an event log message</param>
        /// <param name="throttlingBehaviours">Zero of more behaviours for the event group</param>
        public void AddEventGroup(string groupId, params IThrottlingBehaviour[] throttlingBehaviours)
        {
            lock (m_eventLogGroupLock)
            {
                // A duplicate groupId is silently ignored and the first registration's behaviours
                // are kept. Dictionary.Add would otherwise throw on the duplicate key.
                if (HasEventGroup(groupId) == false)
                {                    
                    // A null groupId reaches Dictionary.Add here and throws ArgumentNullException.
                    m_eventLogGroups.Add(groupId, new EventLogGroup(groupId, throttlingBehaviours));
                }
            }
        }

        /// <summary>
        /// Determines whether there is an event group with the specified id
        /// </summary>
        /// <param name="groupId">Group Id which represents the type of error</param>
        /// <returns>true ff an event group has been register with Id otherwise, false</returns>
        public bool HasEventGroup(string groupId)
        {
            lock (m_eventLogGroupLock)
            {
                return m_eventLogGroups.ContainsKey(groupId);
            }
        }

        /// <summary>
        /// Removes an event group from the event log manager.  This does not remove any dynamic event log group associations.
        /// </summary>
        /// <param name="groupId">The groupId of the event group to remove</param>
        /// <returns>true if the group is removed sucessfully, otherwise false</returns>
        public bool RemoveEventGroup(string groupId)
        {
            lock (m_eventLogGroupLock)
            {
                // Returns false when no group has that id. A later log against a removed id can
                // recreate it if one of the dynamic prefixes matches.
                return m_eventLogGroups.Remove(groupId);
            }
        }

        /// <summary>
        /// Allows for dynamic event log group creation.  Pass a handler which will be called if
        /// the group cannot be found when logging an event, the handler will be passed
        /// the event group id and can be used as the log is being done to generate a new event group
        /// on the fly. This avoid the need for the code to have to have declared events for every
        /// permutation of a message for grouping purposes.
        /// </summary>
        /// <param name="groupPrefix">The group name prefix that needs to match for the handler to be invoked</param>
        /// <param name="createEventLogGroupHandler">Event log create handler</param>
        public void AddDynamicEventGroup(string groupPrefix, CreateEventLogGroupHandler createEventLogGroupHandler)
        {
            lock (m_eventLogGroupLock)
            {
                // The first handler registered for a prefix wins, and later registrations for the
                // same prefix are dropped without error.
                if (!this.m_dynamicEventLogCreateHandlers.ContainsKey(groupPrefix))
                {
                    this.m_dynamicEventLogCreateHandlers.Add(groupPrefix, createEventLogGroupHandler);
                }
            }
        }

        /// <summary>
        /// Determines whether there is a dynamic event group registered with the specified key, and handler
        /// </summary>
        /// <param name="groupPrefix">The group name prefix that needs to match for the handler to be invoked</param>
        /// <returns>true if a handler is registered for the prefix, otherwise false</returns>
        public bool HasDynamicEventGroup(string groupPrefix)
        {
            lock (m_eventLogGroupLock)
            {
                return m_dynamicEventLogCreateHandlers.ContainsKey(groupPrefix);
            }
        }

        /// <summary>
        /// Called to log an information event when the specified group of events has been detected,
        /// the message id that the application will log and the array of arguments to the message
        /// </summary>
        /// <param name="groupId">Group identifier for an event log message</param>
        /// <param name="eventId">Message handle of the event</param>
        /// <param name="args">Possible strings to be inserted into the description text of the event</param>
        public void DetectedInfo(string groupId, NTEventLog.EventId eventId, params object[] args)
        {
            // Each overload only packs its ids into an array, and DetectedEvent consults them in
            // that order.
            DetectedEvent(EventLogEntryType.Information, new string[] { groupId }, eventId, args);
        }

        /// <summary>
        /// Called to log an information event when the specified group of events has been detected,
        /// the message id that the application will log and the array of arguments to the message
        /// </summary>
        /// <param name="groupId1">Group identifier 1 for an event log message</param>
        /// <param name="groupId2">Group identifier 2 for an event log message</param>
        /// <param name="eventId">Message handle of the event</param>
        /// <param name="args">Possible strings to be inserted into the description text of the event</param>
        public void DetectedInfo(string groupId1, string groupId2, NTEventLog.EventId eventId, params object[] args)
        {
            DetectedEvent(EventLogEntryType.Information, new string[] { groupId1, groupId2 }, eventId, args);
        }

        /// <summary>
        /// Called to log an information event when the specified group of events has been detected,
        /// the message id that the application will log and the array of arguments to the message
        /// </summary>
        /// <param name="groupId1">Group identifier 1 for an event log message</param>
        /// <param name="groupId2">Group identifier 2 for an event log message</param>
        /// <param name="groupId3">Group identifier 3 for an event log message</param>
        /// <param name="eventId">Message handle of the event</param>
        /// <param name="args">Possible strings to be inserted into the description text of the event</param>
        public void DetectedInfo(string groupId1, string groupId2, string groupId3, NTEventLog.EventId eventId, params object[] args)
        {
            DetectedEvent(EventLogEntryType.Information, new string[] { groupId1, groupId2, groupId3 }, eventId, args);
        }

        /// <summary>
        /// Called to log an information event when the specified group of events has been detected,
        /// the message id that the application will log and the array of arguments to the message
        /// </summary>
        /// <param name="groupId1">Group identifier 1 for an event log message</param>
        /// <param name="groupId2">Group identifier 2 for an event log message</param>
        /// <param name="groupId3">Group identifier 3 for an event log message</param>
        /// <param name="groupId4">Group identifier 4 for an event log message</param>
        /// <param name="eventId">Message handle of the event</param>
        /// <param name="args">Possible strings to be inserted into the description text of the event</param>
        public void DetectedInfo(string groupId1, string groupId2, string groupId3, string groupId4, NTEventLog.EventId eventId, params object[] args)
        {
            DetectedEvent(EventLogEntryType.Information, new string[] { groupId1, groupId2, groupId3, groupId4 }, eventId, args);
        }

        /// <summary>
        /// Called to log an warning event when the specified group of events has been detected,
        /// the message id that the application will log and the array of arguments to the message
        /// </summary>
        /// <param name="groupId">Group identifier for an event log message</param>
        /// <param name="eventId">Message handle of the event</param>
        /// <param name="args">Possible strings to be inserted into the description text of the event</param>
        public void DetectedWarning(string groupId, NTEventLog.EventId eventId, params object[] args)
        {
            DetectedEvent(EventLogEntryType.Warning, new string[] { groupId }, eventId, args);
        }

        /// <summary>
        /// Called to log an warning event when the specified group of events has been detected,
        /// the message id that the application will log and the array of arguments to the message
        /// </summary>
        /// <param name="groupId1">Group identifier 1 for an event log message</param>
        /// <param name="groupId2">Group identifier 2 for an event log message</param>
        /// <param name="eventId">Message handle of the event</param>
        /// <param name="args">Possible strings to be inserted into the description text of the event</param>
        public void DetectedWarning(string groupId1, string groupId2, NTEventLog.EventId eventId, params object[] args)
        {
            DetectedEvent(EventLogEntryType.Warning, new string[] { groupId1, groupId2 }, eventId, args);
        }

        /// <summary>
        /// Called to log an warning event when the specified group of events has been detected,
        /// the message id that the application will log and the array of arguments to the message
        /// </summary>
        /// <param name="groupId1">Group identifier 1 for an event log message</param>
        /// <param name="groupId2">Group identifier 2 for an event log message</param>
        /// <param name="groupId3">Group identifier 3 for an event log message</param>
        /// <param name="eventId">Message handle of the event</param>
        /// <param name="args">Possible strings to be inserted into the description text of the event</param>
        public void DetectedWarning(string groupId1, string groupId2, string groupId3, NTEventLog.EventId eventId, params object[] args)
        {
            DetectedEvent(EventLogEntryType.Warning, new string[] { groupId1, groupId2, groupId3 }, eventId, args);
        }

        /// <summary>
        /// Called to log an error.Type event when the specified group of events has been detected,
        /// the message id that the application will log and the array of arguments to the message
        /// </summary>
        /// <param name="groupId">Group identifier for an event log message</param>
        /// <param name="eventId">Message handle of the event</param>
        /// <param name="args">Possible strings to be inserted into the description text of the event</param>
        public void DetectedError(string groupId, NTEventLog.EventId eventId, params object[] args)
        {
            DetectedEvent(EventLogEntryType.Error, new string[] { groupId }, eventId, args);
        }

        /// <summary>
        /// Called to log an error event when the specified group of events has been detected,
        /// the message id that the application will log and the array of arguments to the message
        /// </summary>
        /// <param name="groupId1">Group identifier 1 for an event log message</param>
        /// <param name="groupId2">Group identifier 2 for an event log message</param>
        /// <param name="eventId">Message handle of the event</param>
        /// <param name="args">Possible strings to be inserted into the description text of the event</param>
        public void DetectedError(string groupId1, string groupId2, NTEventLog.EventId eventId, params object[] args)
        {
            DetectedEvent(EventLogEntryType.Error, new string[] { groupId1, groupId2 }, eventId, args);
        }

        /// <summary>
        /// Called to log an error event when the specified group of events has been detected,
        /// the message id that the application will log and the array of arguments to the message
        /// </summary>
        /// <param name="groupId1">Group identifier 1 for an event log message</param>
        /// <param name="groupId2">Group identifier 2 for an event log message</param>
        /// <param name="groupId3">Group identifier 3 for an event log message</param>
        /// <param name="eventId">Message handle of the event</param>
        /// <param name="args">Possible strings to be inserted into the description text of the event</param>
        public void DetectedError(string groupId1, string groupId2, string groupId3, NTEventLog.EventId eventId, params object[] args)
        {
            DetectedEvent(EventLogEntryType.Error, new string[] { groupId1, groupId2, groupId3 }, eventId, args);
        }
        #endregion
        
        #region Methods - Internal
        /// <summary>
        /// Allows access to the TimedEventLogWorkItemManager for scheduling a timed event log
        /// values workitem - used by the message suppression behaviours
        /// </summary>
        /// <param name="workItem">The work item to add</param>
        public void AddOrUpdateTimedWorkItem(TimedEventLogWorkItem workItem)
        {
            this.m_timedEventLogWorkItemManager.AddOrUpdateTimedWorkItem(workItem);
        }

        /// <summary>
        /// Allows access to the event log manager event log, for use by the message suppression behaviours,
        /// note intentionally did not expose the event log as it also does delete old log files which is
        /// behaviour we do not want the throttling behaviours performing
        /// </summary>
        /// <param name="type">Type of event to log (error, warning , information)</param>
        /// <param name="eventId">Message id handle to use when logging a message</param>
        /// <param name="args">Array of arguments to apply to the template message</param>
        public void LogEvent(EventLogEntryType type, NTEventLog.EventId eventId, params object[] args)
        {
            // This goes straight to the event log with no group rules applied, so behaviours can
            // use it without suppressing their own notices.
            this.m_eventLog.LogEvent(type, eventId, args);
        }
        #endregion

        #region Methods - Private

        /// <summary>
        /// Dertermines whether an event should be logged after a call to log the event
        /// has been triggered. After applying any active message suppression, the event
        /// will either be actually be logged to the windows events log or not based 
        /// on whether the message suppression has been triggered / or active.
        /// </summary>
        /// <param name="eventType">Event type</param>
        /// <param name="groupIds">Event group id that this event belongs</param>
        /// <param name="eventId">The event id of the message that should be logged</param>
        /// <param name="args">Arguments to to apply to the event-verbage that gets actually logged</param>
        private void DetectedEvent(EventLogEntryType eventType, string[] groupIds, 
            NTEventLog.EventId eventId, params object[] args)
        {            
            // Starts as true so that an event whose ids match no group at all is still written
            // out.
            bool shouldBeLogged = true;
            EventDetails currentEvent = new EventDetails(eventId, eventType, args);
            foreach (string groupId in groupIds)
            {
                EventLogGroup group;
                bool groupFound;
                // Read under m_eventLogGroupLock, which adds and removes on other threads take.
                lock (this.m_eventLogGroupLock)
                {
                    groupFound = this.m_eventLogGroups.TryGetValue(groupId, out group);
                }
                if (!groupFound)
                {
                    // Returns null when no prefix handler matches or the handler does not register
                    // a group. The null branch below covers that case.
                    group = this.CheckAndGenerateDynamicEventLogGroup(groupId);
                }
                // if group is still null after the call to generate dynamic group, 
                // then there was no matching handler.
                if (group != null)
                {
                    // store the latest log event usage for the dynamic group.
                    group.LastLogUsage = DateTime.UtcNow;
                    // Behaviours run in the order they were registered. Stateful behaviours after
                    // the first refusal never see this event, so their counters do not advance.
                    foreach (IThrottlingBehaviour behaviour in group.ThrottlingBehaviours)
                    {
                        // even if a single throtting behaviour indicates not to log a message, we don't log it.
                        // otherwise we'll get endless log spew.
                        if (!behaviour.ShouldLogDetectedEvent(this, groupId, currentEvent))
                        {
                            // One refusal in any group vetoes the whole event. The remaining
                            // groups are skipped via the outer break below.
                            shouldBeLogged = false;
                            break;
                        }
                    }
                    if (shouldBeLogged == false)
                    {
                        break;
                    }
                }
                else
                {
                    // An unknown group only traces an error. It does not block the event, so
                    // logging against an undefined id still writes to the event log.
                    Log.TraceErr("Event log group {0} has not been defined", groupId);
                }
            }

            // only go ahead and do the log if all the behaviours abide.
            if (shouldBeLogged)
            {
                // join the reduction values so that we have a single message that we can filter 
                StringBuilder joinedMessage = new StringBuilder();
                // With empty args this prints "with arguments:" and nothing after it. The
                // no-arguments text appears only when Args is null.
                if (currentEvent.Args != null)
                {
                    joinedMessage.Append("with arguments:");
                    foreach (object arg in currentEvent.Args)
                    {
                        // For example, args { 5, "x" } give " '5' 'x'".
                        joinedMessage.AppendFormat(" '{0}'", arg);
                    }
                }
                else
                {
                    joinedMessage.Append("with no arguments");
                }

                Log.TraceMsg("EventLogManager decided to log event {0} of type {1} {2}."
                    +
                    "This is based on event log groups {3}",
                    currentEvent.Id, 
                    currentEvent.Type, 
                    joinedMessage.ToString(), 
                    string.Join(", ", groupIds));

                // Args is passed through as given, which may be null.
                m_eventLog.LogEvent(currentEvent.Type, currentEvent.Id, currentEvent.Args);
            }
        }

        /// <summary>
        /// Called when a message has been detected, but no group has been found for the message.
        /// this will check against the event group collection and try to find a match - if no matching
        /// group is found, then it will try to find a dynamic event group creation method against the
        /// group id passed.  If no matching dynamic event group has been found or if the group id is null
        /// simply returns null.
        /// </summary>
        /// <param name="groupId">Event group id</param>
        /// <returns>The new event log group matching the group Id</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification="Do not want a handler which blows up to fail event logging, just log the message")]
        private EventLogGroup CheckAndGenerateDynamicEventLogGroup(string groupId)
        {
            EventLogGroup group = null;
            lock (this.m_eventLogGroupLock)
            {
                // Rechecks under the lock because another thread may have created the group since
                // the lookup in DetectedEvent; such a group is returned as found.
                if (groupId != null && !this.m_eventLogGroups.TryGetValue(groupId, out group))
                {
                    foreach (KeyValuePair<string, CreateEventLogGroupHandler> keyValue in this.m_dynamicEventLogCreateHandlers)
                    {
                        // Dictionary order decides which handler wins when several prefixes match,
                        // such as "A" and "AB". Only the first match is tried.
                        if (groupId.StartsWith(keyValue.Key, StringComparison.Ordinal))
                        {
                            try
                            {
                                if (keyValue.Value != null)
                                {
                                    // The handler receives the prefix, the remainder of the id,
                                    // and this manager. For prefix "Disk:" and id "Disk:C", the
                                    // remainder is "C". The handler is expected to call
                                    // AddEventGroup with the full id. It runs under the group
                                    // lock, which is re-entrant for this thread.
                                    keyValue.Value(keyValue.Key, groupId.Substring(keyValue.Key.Length), this);
                                }
                                // After one matching prefix has been tried, no other handler is
                                // attempted, even when that handler was null or threw.
                                break;
                            }
                            catch (Exception e)
                            {
                                Log.TraceErr("Failed to dynamically generate event log group {0}, details: {1}", groupId, e);
                                break;
                            }
                        }
                    }
                    if (!this.m_eventLogGroups.TryGetValue(groupId, out group))
                    {
                        group = null;
                    }
                    else
                    {
                        // Only groups found through this path are flagged dynamic.
                        // RemoveStaleDynamicGroup never expires statically added groups.
                        group.IsDynamic = true;
                    }
                }
            }
            return group;
        }

        /// <summary>
        /// Remove dynamic event group that has not been used for a long time. This works as a time work item handler.
        /// </summary>
        /// <param name="timedWorkItemId">Event group id that already expired</param>
        /// <param name="manager">Event log manager</param>
        private void RemoveStaleDynamicGroup(string timedWorkItemId, IEventLogManager manager)
        {
            // Ids are collected first and removed afterwards, because a Dictionary cannot be
            // modified while it is being enumerated.
            List<string> staleGroupsIds = new List<string>();

            DateTime timeNow = DateTime.UtcNow;
            lock (this.m_eventLogGroupLock)
            {
                // check all dynamic log group
                foreach (EventLogGroup eventLogGroup in this.m_eventLogGroups.Values)
                {
                    // Stale means unused for more than one day. A dynamic group used exactly one
                    // day ago survives until the next run.
                    if (eventLogGroup.IsDynamic && (timeNow - eventLogGroup.LastLogUsage) > TimeSpan.FromDays(c_staleDynamicGroupClearIntervalInDay))
                    {
                        staleGroupsIds.Add(eventLogGroup.Id);
                    }
                }

                // remove the dynamic groups
                foreach (string id in staleGroupsIds)
                {
                    this.m_eventLogGroups.Remove(id);
                }
            }

            // create new work item and register it to continue work
            TimedEventLogWorkItem workItem = new TimedEventLogWorkItem(c_cleanUpEventLogWorkItemKey,
                timeNow + TimeSpan.FromDays(c_staleDynamicGroupClearIntervalInDay),
                RemoveStaleDynamicGroup);

            // This goes through the manager argument rather than the field. On the first call both
            // refer to this instance.
            manager.AddOrUpdateTimedWorkItem(workItem);
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Standard dispose method
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Virtual dispose method
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Only the timer thread is stopped. The event log and the groups stay usable after
            // disposal, but no further timed work runs.
            if (disposing)
            {
                // stop background process.
                if (this.m_timedEventLogWorkItemManager != null)
                {
                    // Dispose joins the background thread, so calling this from a work item
                    // handler running on that thread would block forever.
                    this.m_timedEventLogWorkItemManager.Dispose();
                    this.m_timedEventLogWorkItemManager = null;
                }
            }
        }
        #endregion
    }
}
