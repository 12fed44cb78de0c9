namespace Obrotro.Euem.Sems.Library
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Obrotro.Euem.Sems.Library.Tracing;

    /// <summary>
    /// Process start and end notifications from the process-notification driver, kept as a tree
    /// of processes.
    /// </summary>
    public interface IProcessNotificationSupport : IDisposable
    {
        IList<string> GetProcessExecutionPaths(uint processId);
        string GetDirectProcessExecutionPath(uint processId);
        void StartDeviceReader();
        void StopDeviceReader();
        void RequestNewChildCallbacks(uint cookie, uint parentProcessId, EventHandler<SemsNewChildProcessEventArgs> newChildHandler);
        void SuppressNewChildCallbacks(uint cookie);
        void SetProcessSession(uint processId, uint sessionId);
    }

    /// <summary>Creates the library's collaborators.</summary>
    public interface ISemsObjectFactory
    {
        ISemsTrace CreateISemsTrace();
        ISemsProcessTree CreateISemsProcessTree();
        ISemsProcessPathMapper CreateISemsProcessPathMapper();
    }

    /// <summary>Opens, closes and controls a device.</summary>
    public interface IDeviceExternalSupport
    {
        Stream OpenDevice(string deviceName);
        void CloseDevice(Stream device);
        void IOControl(Stream device, uint controlCode, byte[] inBuffer, byte[] outBuffer);
    }

    /// <summary>The tree of running processes and who wants to hear of their children.</summary>
    public interface ISemsProcessTree
    {
        void RegisterForExplorerNotification(EventHandler<SemsExplorerLaunchEventArgs> handler);
        void AddProcess(uint processId, uint parentProcessId, string path);
        void ProcessDied(uint processId);
        IList<string> GetTreePaths(uint processId);
        void RegisterForNewChildProcessNotification(uint cookie, uint parentProcessId, EventHandler<SemsNewChildProcessEventArgs> handler);
        void DeregisterForAllNewChildProcessNotification(uint cookie);
        void SetProcessSession(uint processId, uint sessionId);
    }

    /// <summary>Maps a device path to the path users know.</summary>
    public interface ISemsProcessPathMapper
    {
        void Initialize();
        string MapPath(string path);
    }

    /// <summary>Explorer started in a session.</summary>
    public class SemsExplorerLaunchEventArgs : EventArgs
    {
        internal SemsExplorerLaunchEventArgs(uint explorerProcessId, uint sessionId)
        {
            ExplorerProcessId = explorerProcessId;
            SessionId = sessionId;
        }

        internal uint ExplorerProcessId { get; private set; }

        internal uint SessionId { get; private set; }
    }

    /// <summary>A watched process started a child.</summary>
    public class SemsNewChildProcessEventArgs : EventArgs
    {
    }

    /// <summary>A notification cookie that is not registered.</summary>
    [Serializable]
    public class EuemInvalidProcessNotificationCookieException : Exception
    {
    }
}
