namespace Obrotro.Cds.WorkstationAgent
{
    /// <summary>
    /// Ids of the agent's per-controller event-log groups. Each is its dynamic group's prefix
    /// followed by the controller, so that EventLogManager hands the controller back to the
    /// group's create handler.
    /// </summary>
    public static class EventLogGroup
    {
        public const string ControllerAuthorization = "ControllerAuthorization";
        public const string ControllerRegistration = "ControllerRegistration";

        public static string PerControllerAuthorization(string controllerSid)
        {
            return ControllerAuthorization + controllerSid;
        }

        public static string PerControllerRegistration(string registrarLocation)
        {
            return ControllerRegistration + registrarLocation;
        }
    }

    /// <summary>
    /// Events of the connection with a controller.
    /// </summary>
    public static class WorkerEvents
    {
        public const Obrotro.Cds.CdsUtilities.NTEventLog.EventId HeartbeatRejected = Obrotro.Cds.CdsUtilities.NTEventLog.EventId.CdsEventWorkerAgentHeartbeatRejected;
        public const Obrotro.Cds.CdsUtilities.NTEventLog.EventId HeartbeatFailed = Obrotro.Cds.CdsUtilities.NTEventLog.EventId.CdsEventWorkerAgentHeartbeatFailed;
    }

    /// <summary>
    /// Message ids of the agent's connection to the ICA stack service.
    /// </summary>
    public static class eventIdsResIds
    {
        public const int ObrotroPortIcaConnectionError = (int)Obrotro.Cds.CdsUtilities.NTEventLog.EventId.CdsEventWorkerAgentPorticaConnectionFailed;
        public const int CdsAgentConnectedToPorticaMessageId = (int)Obrotro.Cds.CdsUtilities.NTEventLog.EventId.CdsEventWorkerAgentPorticaConnectionSucceeded;
    }
}
