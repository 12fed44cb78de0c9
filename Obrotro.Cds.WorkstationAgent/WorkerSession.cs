using System;
using System.Collections.Generic;
using System.Security.Principal;
using Obrotro.Cds.CdsController.DynamicDataStore;
using Obrotro.Cds.CdsUtilities;
using Obrotro.Cds.CdsUtilities.EventLogManagement;
using Obrotro.Cds.Protocol;

namespace Obrotro.Cds.WorkstationAgent
{
    /// <summary>
    /// A session on this worker as StackController tracks it: its state, its user, and the
    /// brokering properties the controller sent with the launch (PrepareRequest.SessionProperties),
    /// published as Session.&lt;id&gt;.Brokering.&lt;name&gt; (DeviceID as Session.&lt;id&gt;.DeviceID).
    /// Its start and end are logged to the "BrokeredSessionState" event group.
    /// </summary>
    public class WorkerSession : IDisposable
    {
        private readonly IEventLogManager m_eventLogManager;
        private bool m_disposed;

        public WorkerSession(string sessionId, DateTime startTime, IEventLogManager eventLogManager)
        {
            SessionId = sessionId;
            StartTime = startTime;
            State = WorkerSessionState.Unknown;
            m_eventLogManager = eventLogManager;
            m_eventLogManager.DetectedInfo("BrokeredSessionState", NTEventLog.EventId.CdsEventWorkerAgentStartSession, sessionId);
        }

        public string SessionId { get; private set; }

        public DateTime StartTime { get; private set; }

        public WorkerSessionState State { get; set; }

        public WorkerSessionUser User { get; set; }

        public bool LicenseResult { get; set; }

        public string AnnoyanceProfile { get; set; }

        public IList<KeyValuePair<string, string>> BrokeringData { get; set; }

        /// <summary>
        /// The SID of the user the controller brokered the session for, or null.
        /// </summary>
        public string BrokeringUserSid
        {
            get { return BrokeringValue(KeyName.SessionUserSid); }
        }

        /// <summary>
        /// Adds the brokering properties to updates.
        /// </summary>
        public void FillInBrokeringSessionProperties(IList<DataEntry> updates)
        {
            if (BrokeringData == null)
            {
                return;
            }
            foreach (KeyValuePair<string, string> property in BrokeringData)
            {
                string name = property.Key == KeyName.SessionDeviceId ? property.Key : KeyName.SessionBrokering + "." + property.Key;
                updates.Add(new DataEntry(KeyName.SessionProperty(SessionId, name), property.Value));
            }
        }

        private string BrokeringValue(string key)
        {
            if (BrokeringData != null)
            {
                foreach (KeyValuePair<string, string> property in BrokeringData)
                {
                    if (property.Key == key)
                    {
                        return property.Value;
                    }
                }
            }
            return null;
        }

        public void Dispose()
        {
            if (!m_disposed)
            {
                m_disposed = true;
                m_eventLogManager.DetectedInfo("BrokeredSessionState", NTEventLog.EventId.CdsEventWorkerAgentStopSession, SessionId);
            }
        }
    }

    /// <summary>
    /// The user logged on to a session; the SID is looked up from the account name.
    /// </summary>
    public class WorkerSessionUser
    {
        public WorkerSessionUser(string domain, string userName)
        {
            Domain = domain;
            UserName = userName;
        }

        public string Domain { get; private set; }

        public string UserName { get; private set; }

        public string Sid
        {
            get { return new NTAccount(Domain, UserName).Translate(typeof(SecurityIdentifier)).Value; }
        }
    }
}
