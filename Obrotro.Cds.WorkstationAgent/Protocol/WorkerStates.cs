namespace Obrotro.Cds.Protocol
{
    /// <summary>
    /// The state of a session on this worker, parsed (ignoring case) from the session-state names
    /// a protocol stack reports; a name it does not hold is Unknown. Stored as Session.&lt;id&gt;.State.
    /// </summary>
    public enum WorkerSessionState
    {
        Unknown,
        PreparingNewSession,
        Connecting,
        Connected,
        Active,
        Disconnected,
        Reconnecting,
        ConsoleLoggedIn
    }

    /// <summary>
    /// Whether this worker can take a session; stored as Workstation.State.
    /// </summary>
    public enum WorkerState
    {
        Unavailable,
        Available,
        FullCapacity
    }
}
