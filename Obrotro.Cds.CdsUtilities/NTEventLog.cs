/*
 * Writes Windows event log entries for the CDS services, mostly through one shared EventLog
 * instance whose source defaults to a fixed name. Callers pick an EventId and a severity.
 * WriteEvent packs the severity into the top two bits of the instance id, builds an EventInstance
 * with category 0, and passes the arguments as insertion strings. RegisterEventSource can change
 * the shared instance's source, which affects every later static call. Failures while writing are
 * reported through Log.TraceErr instead of being thrown, so logging from inside a catch block does
 * not raise a second exception.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Obrotro.Cds.CdsUtilities.EventLogManagement;

namespace Obrotro.Cds.CdsUtilities
{
    /// <summary>
    /// Sole point of entry for writing to the CDS event log.
    /// </summary>
    public class NTEventLog : EventLog, INTEventLog
    {
        /// <summary>
        /// These values get copied from Obrotro.Cds.Common.CdsConstants into this internally
        /// accessible class to avoid CdsUtilities accessing CdsConstants.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1008:EnumsShouldHaveZeroValue", Justification = "Have to match event log IDs")]
        public enum EventId
        {
            /// <summary>
            /// Group numbered 1 to 6. Each value is cast to int and becomes the low bits of the
            /// instance id that WriteEvent writes, so changing a value changes the logged id.
            /// </summary>
            CdsEventCdsImaProxyStartupException = 1,
            CdsEventCdsImaProxyWrongAccount = 2,
            CdsEventCdsImaProxyInitializeException = 3,
            CdsEventCdsImaProxyBadWcf = 4,
            CdsEventCdsImaProxyGoodWcf = 5,
            CdsEventCdsImaProxySuccessfullyStarted = 6,

            /// <summary>
            /// Group from 1100. The numbering has gaps, for example no member has 1101 or 1104 to
            /// 1109, so new entries must not assume consecutive values.
            /// </summary>
            CdsEventControllerStartupException = 1100,
            CdsEventControllerCannotStartException = 1102,
            CdsEventControllerReadyToAcceptConnection = 1103,
            CdsEventControllerStarting = 1110,
            CdsEventControllerBadOU = 1111,
            CdsEventControllerGoodOU = 1112,
            CdsEventControllerBadWcf = 1113,
            CdsEventControllerGoodWcf = 1114,
            CdsEventControllerBadScpPublish = 1115,
            CdsEventControllerGoodScpPublish = 1116,
            CdsEventControllerWorkerSpnNotFound = 1117,
            CdsEventControllerBadWorkerDnsResolve = 1118,
            CdsEventControllerBadWorkerWcfRequest = 1119,
            CdsEventControllerStopping = 1120,
            CdsEventControllerStopped = 1121,
            CdsEventControllerBadWorkerNetbiosResolve = 1122,
            CdsEventControllerBadStaticPorticaSettings = 1123,
            CdsEventControllerBadDynamicPorticaSettings = 1124,
            CdsEventControllerBadStaticPorticaSettingsGeneration = 1125,
            CdsEventControllerWrongUserAccount = 1126,
            CdsEventControllerThrottleStartupException = 1127,
            CdsEventControllerBaseOUNullOrEmpty = 1128,
            CdsEventControllerBaseOUInvalidStructure = 1129,
            CdsEventControllerGoodStaticPorticaSettings = 1130,
            CdsEventControllerThrottleWorkerSpnNotFound = 1131,
            CdsEventControllerRemoveThrottleWorkerSpnNotFound = 1132,
            CdsEventControllerThrottleDnsResolveFailure = 1133,
            CdsEventControllerRemoveThrottleDnsResolveFailure = 1134,
            CdsEventControllerThrottleBadWorkerWcfRequest = 1135,
            CdsEventControllerRemoveThrottleBadWorkerWcfRequest = 1136,
            CdsEventControllerThrottleBadWorkerNetbiosResolve = 1137,
            CdsEventControllerRemoveThrottleBadWorkerNetbiosResolve = 1138,
            CdsEventControllerThrottleBadStaticPorticaSettings = 1139,
            CdsEventControllerRemoveThrottleBadStaticPorticaSettings = 1140,
            CdsEventControllerThrottleBadDynamicPorticaSettings = 1141,
            CdsEventControllerRemoveThrottleBadDynamicPorticaSettings = 1142,
            CdsEventControllerGoodStaticPorticaSettingsGeneration = 1143,
            CdsEventControllerUnauthorizedWorker = 1144,
            CdsEventControllerThrottleUnauthorizedWorker = 1145,
            CdsEventControllerRemoveThrottleUnauthorizedWorker = 1146,
            CdsEventControllerBadWorkerBaseOUGuid = 1147,
            CdsEventControllerStarted = 1148,

            /// <summary>
            /// Group from 1200, also with gaps such as 1201, 1203 to 1206, 1209 and 1234.
            /// </summary>
            CdsEventWorkerAgentCannotStartException = 1200,
            CdsEventWorkerAgentStartupException = 1202,
            CdsEventWorkerAgentHeartbeatFailed = 1207,
            CdsEventWorkerAgentHeartbeatRejected = 1208,
            CdsEventWorkerAgentStarting = 1210,
            CdsEventWorkerAgentFailedToGetBaseOUFromReg = 1211,
            CdsEventWorkerAgentGoodOU = 1212,
            CdsEventWorkerAgentBadWcf = 1215,
            CdsEventWorkerAgentGoodWcf = 1216,
            CdsEventWorkerAgentBadControllerList = 1217,
            CdsEventWorkerAgentGoodControllerList = 1218,
            CdsEventWorkerAgentBadControllerDns = 1219,
            CdsEventWorkerAgentBadRegister = 1221,
            CdsEventWorkerAgentGoodRegister = 1222,
            CdsEventWorkerAgentNoSuccessfulRegister = 1223,
            CdsEventWorkerAgentStartSession = 1226,
            CdsEventWorkerAgentStopSession = 1227,
            CdsEventWorkerAgentStopping = 1228,
            CdsEventWorkerAgentStopped = 1229,
            CdsEventWorkerAgentWrongUserAccount = 1230,
            CdsEventWorkerAgentFailedToInitializeAgain = 1231,
            CdsEventWorkerAgentBaseOUBlank = 1232,
            CdsEventWorkerAgentBaseOUInvalid = 1233,
            CdsEventWorkerAgentGoodControllerDns = 1235,
            CdsEventWorkerAgentRegistrationRefused = 1236,
            CdsEventWorkerAgentRegistrationUnauthorized = 1237,
            CdsEventWorkerAgentRegistrationTooFrequent = 1238,
            CdsEventWorkerAgentRegistrationFailedRepeatedly = 1239,
            CdsEventWorkerAgentPorticaConnectionFailed = 1240,
            CdsEventWorkerAgentPorticaConnectionSucceeded = 1241,
            CdsEventWorkerAgentUnauthorizedController = 1242,
            CdsEventWorkerAgentThrottleUnauthorizedController = 1243,
            CdsEventWorkerAgentRemoveThrottleUnauthorizedController = 1244,
            CdsEventWorkerAgentReceivedStatusRequestFromController = 1245,
            CdsEventWorkerAgentPolicyDisallowsController = 1246,

            /// <summary>
            /// Group from 1500, numbered without gaps up to 1518.
            /// </summary>
            CdsEventPoolManagementHostingServerAddressNotFoundExceptionOnStart = 1500,
            CdsEventPoolManagementInvalidCredentialsExceptionOnStart = 1501,
            CdsEventPoolManagementHostingServerCommunicationFailureExceptionOnStart = 1502,
            CdsEventPoolManagementPoolGenericPoolCouldNotStart = 1503,
            CdsEventPoolManagementHostingServerAddressNotFoundExceptions = 1504,
            CdsEventPoolManagementInvalidCredentialsExceptions = 1505,
            CdsEventPoolManagementHostingServerCommunicationsFailureExceptions = 1506,
            CdsEventPoolManagementGenericProviderExceptions = 1507,
            CdsEventPoolManagementSlowMachineRegistrationException = 1508,
            CdsEventPoolManagementSuccessfullyStartedPool = 1509,
            CdsEventPoolManagementRepeatedlyFailedToContactPool = 1510,
            CdsEventPoolManagementSuccessfullyContactPool = 1511,
            CdsEventPoolManagementSuccessfullyAuthenticatedWithPool = 1512,
            CdsEventPoolManagementSuccessfullyCommunicatedWithPool = 1513,
            CdsEventPoolManagementThrottleManySlowMachineRegistrations = 1514,
            CdsEventPoolManagementRemoveThrottleManySlowMachineRegistrations = 1515,
            
            /// <summary>
            /// These three summary entries continue the same 1500 numbering at 1516 to 1518.
            /// </summary>
            CdsEventPoolManagementInvalidCredentialSuppressionSummary = 1516,  
            CdsEventPoolManagementServerCommunicationErrorSuppressionSummary = 1517,           
            CdsEventPoolManagementGenericErrorSuppressionSummary = 1518,
        }

        /// <summary>
        /// Default source name, applied by the private constructor to the shared instance.
        /// </summary>
        private const string EVENT_SOURCE = "Obrotro Desktop Delivery Controller";

        /// <summary>
        /// Created during type initialization, so the first use of any static member sets up an
        /// instance with Source equal to EVENT_SOURCE. LogError, LogWarning, LogInfo and
        /// RegisterEventSource all act on this one object.
        /// </summary>
        private static NTEventLog c_Instance = new NTEventLog();

        /// <summary>
        /// None is 0, so default(GoodBadLogState) and an unassigned field of this type read as
        /// None.
        /// </summary>
        public enum GoodBadLogState
        {
            None = 0,
            Good = 1,
            Bad = 2
        }

        #region Public and internal methods

        /// <summary>
        /// Log an error to the NT Event Log
        /// </summary>
        /// <param name="id"></param>
        /// <param name="args"></param>
        public static void LogError(EventId id, params object[] args)
        {
            // Each static helper casts the EventId to int and writes through the shared instance
            // with a fixed entry type; args become the insertion strings.
            c_Instance.WriteEvent((int)id, args, EventLogEntryType.Error);
        }

        /// <summary>
        /// Log a warning to the NT Event Log
        /// </summary>
        /// <param name="id"></param>
        /// <param name="args"></param>
        public static void LogWarning(EventId id, params object[] args)
        {
            c_Instance.WriteEvent((int)id, args, EventLogEntryType.Warning);
        }

        /// <summary>
        /// Log an informational message to the NT Event Log
        /// </summary>
        /// <param name="id"></param>
        /// <param name="args"></param>
        public static void LogInfo(EventId id, params object[] args)
        {
            c_Instance.WriteEvent((int)id, args, EventLogEntryType.Information);
        }

        public void LogEvent(EventLogEntryType type, EventId id, params object[] args)
        {
            // Unlike the static helpers, this writes through the instance it is called on, whose
            // source may come from the internal constructor, and the caller chooses the entry
            // type.
            WriteEvent((int)id, args, type);
        }

        /// <summary>
        /// Registers event source on machine, use when the default "Obrotro Desktop Delivery Controller" is not suitable
        /// </summary>
        /// <param name="eventLogSource"></param>
        public static void RegisterEventSource(string eventLogSource)
        {
            // An empty string is rejected as well, with ArgumentNullException in both cases.
            if (string.IsNullOrEmpty(eventLogSource))
            {
                throw new ArgumentNullException("eventLogSource");
            }

            // Changes the source of the shared instance only; instances built with the internal
            // constructor keep their own source.
            c_Instance.Source = eventLogSource;
        }


        #endregion
        
        #region Private methods

        /// <summary>
        /// Logs a message to the NT Event Log
        /// </summary>
        /// <param name="eventId"></param>
        /// <param name="args"></param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "If we receive exception while logging to event log. We don't want the caller to die as this is likely to be call inside a catch already.")]
        private void WriteEvent(long eventId, object[] args, EventLogEntryType type)
        {
            try
            {
                // EntryInstance takes the message resource (short) and category (another short)
                // as parameters packed into an int.  This needs two bits at the top to specify the severity of the trap,
                // leaving ~1.07bn trap IDs.
                //
                // EventLogEntryType has a 1:1 mapping of TrapSeverity: Error -> TrapSeverityError, Warning -> TrapSeverityWarning, 
                // Information -> TrapSeverityInformation

                long eventInstanceId = eventId;

                // For example, id 1103 becomes 1103 | 2^30 = 1073742927 as Information, 1103 |
                // 2^31 = 2147484751 as Warning, and 1103 | 3 << 30 = 3221226575 as Error.
                // SuccessAudit and FailureAudit match no case and keep the bare id, with both top
                // bits clear.
                switch (type)
                {
                    case EventLogEntryType.Warning:
                        eventInstanceId |= (1L << 31);
                        break;

                    case EventLogEntryType.Information:
                        eventInstanceId |= (1L << 30);
                        break;

                    case EventLogEntryType.Error:
                        eventInstanceId |= (1L << 30) | (1L << 31);
                        break;
                }

                // Category 0. The two-argument EventInstance constructor defaults the entry type
                // to Information, so without the next line every entry would be logged as
                // Information.
                EventInstance instance = new EventInstance(eventInstanceId, 0);
                instance.EntryType = type;

                // Resolves to the inherited EventLog.WriteEvent(EventInstance, params object[])
                // because the first argument is an EventInstance, not a long, so this call does
                // not recurse.
                WriteEvent(instance, args);
            }
            catch (Exception e)
            {
                // Reports the eventId passed in, not the packed eventInstanceId. This trace
                // reaches a sink only if Log.Init has added one.
                CdsUtilities.Log.TraceErr("An error has occured while tracing error to event log. "
                                + "Exception {0} of type {1}. Original event id {2}, EventLog type {3}",
                            e.Message,
                            e.GetType(),
                            eventId,
                            type.ToString());
            }

        }

        /// <summary>
        /// Lets code in this assembly create a log bound to another source. Null and empty are both
        /// rejected before Source is set.
        /// </summary>
        internal NTEventLog(string eventSource)
        {
            if (string.IsNullOrEmpty(eventSource))
            {
                throw new ArgumentNullException("eventSource", "event source cannot be null or empty");
            }

            this.Source = eventSource;
        }

        /// <summary>
        /// Called only by the c_Instance initializer.
        /// </summary>
        private NTEventLog()
        {
            // default to "Obrotro Desktop Delivery Controller" for the new 
            // integrated controller

            Source = EVENT_SOURCE;
        }

        #endregion
    }
}
