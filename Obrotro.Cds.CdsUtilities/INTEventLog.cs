using System.Diagnostics;

namespace Obrotro.Cds.CdsUtilities
{
    /// <summary>
    /// Writes one entry to the NT event log.
    /// </summary>
    public interface INTEventLog
    {
        void LogEvent(EventLogEntryType type, NTEventLog.EventId id, params object[] args);
    }
}
