/*
 * Wraps one GetRequest as a long-lived subscription and tracks the state needed to decide when to
 * notify its sink services. The constructor derives keep-alive timing, the start timestamp and the
 * callback delays from the request. It also rewrites a query that asks only for session user SIDs
 * so that the query covers impersonation ids too. Between notifications, callers record changed
 * and removed property names and the first event time; PostNotificationUpdates then clears that
 * state and records the send time.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Globalization;

using Obrotro.Cds.Protocol.Worker;
using Obrotro.Cds.CdsUtilities;

namespace Obrotro.Cds.WorkstationAgent
{
    public class PersistentRequest
    {
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We don't care if we failed to parse the start time stamp")]
        public PersistentRequest(GetRequest request)
        {
            m_request = request;

            // A zero or negative period disables keep-alives and stores TimeSpan.MaxValue;
            // otherwise half the requested period is kept, using integer division, so 30001 ms
            // becomes 15000 ms.
            if (request.KeepAlivePeriod <= 0)
            {
                m_sendKeepAliveMessage = false;
                m_keepAlivePeriod = TimeSpan.MaxValue;
            }
            else
            {
                m_sendKeepAliveMessage = true;
                m_keepAlivePeriod = TimeSpan.FromMilliseconds(request.KeepAlivePeriod / 2);
            }

            // The start timestamp is read as DateTime ticks; if the conversion or the DateTime
            // constructor throws, for example on non-numeric text or on ticks outside the DateTime
            // range, the last notification time falls back to DateTime.MinValue.
            try
            {
                long dateTick = Convert.ToInt64(request.StartFromTimestamp, CultureInfo.InvariantCulture);
                m_lastNotificationSent = new DateTime(dateTick);
            }
            catch (Exception)
            {
                m_lastNotificationSent = DateTime.MinValue;
            }

            m_firstEventReceived = null;

            m_callbackDelay = TimeSpan.FromMilliseconds(request.CallbackDelay);
            m_minimumDelayBetweenCallbacks = TimeSpan.FromMilliseconds(request.MinimumDelayBetweenCallbacks);

            m_propertiesChanged = new Set<string>();
            m_propertiesRemoved = new Set<string>();


            // Each leading entry equal to the UserSid pattern is replaced in place by the combined
            // pattern, and the first other entry clears the flag and stops the loop. For
            // ["Session.*.UserSid", "Workstation.State"], the first entry is still rewritten but
            // IsSessionUserRequest ends up false; an empty list leaves the flag false.
            for (int i = 0; i < request.Query.Properties.Count; i++)
            {
                if (string.Equals(request.Query.Properties[i], sessionUserQueryPattern))
                {
                    m_isSessionUserRequest = true;
                    request.Query.Properties[i] = sessionUserAndTokenQueryPattern;
                }
                else
                {
                    m_isSessionUserRequest = false;
                    break;
                }
            }
        }

        public Set<string> PropertiesRemoved
        {
            get { return m_propertiesRemoved; }
        }
        public string QueryId
        {
            get { return m_request.QueryId; }
        }
        public QueryExpression Query
        {
            get { return m_request.Query; }
        }
        public string ControllerData
        {
            get { return m_request.ControllerData; }
        }
        public DateTime LastNotificationSent
        {
            get { return m_lastNotificationSent; }
        }
        public IList<ServiceReference> SinkServices
        {
            get { return m_request.SinkServices; }
        }
        public TimeSpan KeepAlivePeriod
        {
            get { return m_keepAlivePeriod; }
        }

        /// <summary>
        /// These are compared with string.Equals as whole strings and are not evaluated as patterns
        /// here.
        /// </summary>
        private const string sessionUserQueryPattern = @"Session.*.UserSid";

        private const string sessionUserAndTokenQueryPattern = @"Session.*.(ImpersonationID|UserSid)";

        public TimeSpan CallbackDelay
        {
            get { return m_callbackDelay; }
        }
        public TimeSpan MinimumDelayBetweenCallbacks
        {
            get { return m_minimumDelayBetweenCallbacks; }
        }

        public Set<string> PropertiesChanged
        {
            get { return m_propertiesChanged; }
        }
        public bool SendKeepAliveMessage
        {
            get { return m_sendKeepAliveMessage; }
            set { m_sendKeepAliveMessage = value; }
        }

        public DateTime? FirstEventReceived
        {
            get { return m_firstEventReceived; }
            set { m_firstEventReceived = value; }
        }

        public bool IsSessionUserRequest
        {
            get { return m_isSessionUserRequest; }
        }

        /// <summary>
        /// Matches only the rewritten combined pattern, so it recognises the entries the
        /// constructor substituted, not the original UserSid pattern.
        /// </summary>
        public static bool IsSessionUserQueryPattern(string query)
        {
            return (string.Equals(query, sessionUserAndTokenQueryPattern));
            
        }

        /// <summary>
        /// Throws FaultException&lt;Fault&gt; with Reason Unknown for the first problem found. It
        /// checks, in order, the query id, the sink list, each sink for null and for missing
        /// endpoints, and each endpoint for null, and returns silently when all of these pass.
        /// </summary>
        static public void Validate(GetRequest request)
        {
            Fault fault = new Fault();
            fault.Reason = ErrorType.Unknown;
            if (string.IsNullOrEmpty(request.QueryId))
            {
                fault.Message = "Request does not contain query Id";
                throw new FaultException<Fault>(fault);
            }
            else if ((request.SinkServices == null) || (request.SinkServices.Count == 0))
            {
                fault.Message = "SinkServices is null or empty";
                throw new FaultException<Fault>(fault);
            }
            else
            {
                foreach (ServiceReference reference in request.SinkServices)
                {
                    if (reference == null)
                    {
                        fault.Message = "SinkServices contains null reference";
                        throw new FaultException<Fault>(fault);
                    }
                    else if ((reference.Endpoints == null) || (reference.Endpoints.Count == 0))
                    {
                        fault.Message = "service refernce does not contain endpoint references";
                        throw new FaultException<Fault>(fault);
                    }
                    else
                    {
                        foreach (EndpointReference endpoint in reference.Endpoints)
                        {
                            if (endpoint == null)
                            {
                                fault.Message = "Endpoint reference is null";
                                throw new FaultException<Fault>(fault);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A positive period re-enables keep-alives at half the new value, a negative one disables
        /// them, and zero leaves the current setting unchanged, unlike the constructor, where zero
        /// disables them. The change sets, the first event time and the last sent time are then
        /// reset so the next cycle starts from notificationTime.
        /// </summary>
        public void PostNotificationUpdates(DateTime notificationTime, int newKeepAlivePeriod)
        {

            if (newKeepAlivePeriod > 0)
            {
                m_sendKeepAliveMessage = true;
                m_keepAlivePeriod = TimeSpan.FromMilliseconds(newKeepAlivePeriod / 2);
            }
            else if (newKeepAlivePeriod < 0)
            {
                m_sendKeepAliveMessage = false;
                m_keepAlivePeriod = TimeSpan.MaxValue;
            }

            m_propertiesChanged.Clear();
            m_propertiesRemoved.Clear();
            m_lastNotificationSent = notificationTime;
            m_firstEventReceived = null;
        }

        private Obrotro.Cds.Protocol.Worker.GetRequest m_request;
        private DateTime m_lastNotificationSent;

        /// <summary>
        /// Null until an event is recorded through FirstEventReceived after the last notification;
        /// PostNotificationUpdates sets it back to null.
        /// </summary>
        private DateTime? m_firstEventReceived;
        private TimeSpan m_keepAlivePeriod;
        private bool m_sendKeepAliveMessage;
        private TimeSpan m_callbackDelay;
        private TimeSpan m_minimumDelayBetweenCallbacks;
        /// <summary>
        /// Exposed directly by the PropertiesChanged and PropertiesRemoved getters, so callers add
        /// to these sets, and the entries accumulate until PostNotificationUpdates clears them.
        /// </summary>
        private Set<string> m_propertiesChanged;
        private Set<string> m_propertiesRemoved;
        private bool m_isSessionUserRequest;
    }
}
