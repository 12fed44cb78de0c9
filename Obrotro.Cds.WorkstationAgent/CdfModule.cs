using Obrotro.Diagnostics;

namespace Obrotro.Cds.WorkstationAgent
{
    /// <summary>
    /// The agent's trace module: Log's CDF sink writes the agent's trace lines under it.
    /// </summary>
    public class CdfModule : TraceModule
    {
    }
}
