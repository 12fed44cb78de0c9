using System;
using System.Diagnostics;

namespace Obrotro.Cds.CdsUtilities.EventLogManagement
{
    /// <summary>
    /// Logs events against named groups whose throttling behaviours decide what reaches the event log.
    /// </summary>
    public interface IEventLogManager
    {
        void AddEventGroup(string groupId, params IThrottlingBehaviour[] throttlingBehaviours);
        void AddDynamicEventGroup(string groupPrefix, CreateEventLogGroupHandler createEventLogGroupHandler);
        void DetectedInfo(string groupId, NTEventLog.EventId eventId, params object[] args);
        void DetectedWarning(string groupId, NTEventLog.EventId eventId, params object[] args);
        void DetectedWarning(string groupId1, string groupId2, NTEventLog.EventId eventId, params object[] args);
        void DetectedError(string groupId, NTEventLog.EventId eventId, params object[] args);
        void AddOrUpdateTimedWorkItem(TimedEventLogWorkItem workItem);
        void LogEvent(EventLogEntryType type, NTEventLog.EventId eventId, params object[] args);
    }

    /// <summary>
    /// Decides whether an event detected for a group is written to the event log.
    /// </summary>
    public interface IThrottlingBehaviour
    {
        bool ShouldLogDetectedEvent(IEventLogManager manager, string eventGroupId, EventDetails detectedEvent);
    }

    /// <summary>
    /// Runs timed work items when their time comes.
    /// </summary>
    public interface ITimedEventLogWorkItemManager : IDisposable
    {
        void AddOrUpdateTimedWorkItem(TimedEventLogWorkItem workItem);
    }

    /// <summary>
    /// What makes two events the same for the repeated-message behaviours.
    /// </summary>
    [Flags]
    public enum EventComparisonCriteria
    {
        EventId = 0x1,
        EventArgs = 0x2,
        MessageLevel = 0x4,
        All = EventId | EventArgs | MessageLevel
    }

    /// <summary>
    /// The arguments logged with a suppression event.
    /// </summary>
    public enum SuppressEventArg
    {
        SameAsSuppressedEvent,
        Arg1
    }

    /// <summary>
    /// Called when a timed work item fires.
    /// </summary>
    public delegate void TimedEventLogWorkItemHandler(string timedWorkItemId, IEventLogManager manager);

    /// <summary>
    /// Called to add the group for an id that starts with a dynamic group's prefix.
    /// </summary>
    public delegate void CreateEventLogGroupHandler(string groupPrefix, string remainder, IEventLogManager manager);
}
