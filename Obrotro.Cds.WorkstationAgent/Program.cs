using System.ServiceProcess;
using Obrotro.Cds.CdsUtilities;

namespace Obrotro.Cds.WorkstationAgent
{
    /// <summary>
    /// Program class
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Main function. Sets up logging and runs the agent service.
        /// </summary>
        private static void Main()
        {
            // Setup trace listeners and logging to event source
            Log.Init(typeof (CdfModule));

            ServiceBase[] servicesToRun = new ServiceBase[] {new AgentService()};

            // Logging is set up first so startup can trace. Run blocks until the service control
            // manager stops the service.
            ServiceBase.Run(servicesToRun);
        }
    }
}
