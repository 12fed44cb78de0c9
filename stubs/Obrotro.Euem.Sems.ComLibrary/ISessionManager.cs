// Stand-in for Obrotro.Euem.Sems.ComLibrary, the COM interop of the end-user experience
// monitoring service that the Sems library reports to. Only the members the library calls are
// declared; the service itself hands in the COM object, and it is not on this machine.
namespace Obrotro.Euem.Sems.ComLibrary
{
    /// <summary>The monitoring service's session manager.</summary>
    public interface ISessionManager
    {
        IServerStartupMetrics ServerStartupMetrics(int sessionId, string winstationName);

        string GetWinstationNameForSession(uint sessionId);
    }

    /// <summary>The start-up metrics of one session.</summary>
    public interface IServerStartupMetrics
    {
        void RecordApplicationLaunchStart(uint processId, string applicationName, uint tickCount);
    }
}
