using System;
using System.Threading;

namespace Obrotro.Cds.CdsUtilities
{
    /// <summary>
    /// The clock, waits and timers a class uses, so that a test can hand in its own.
    /// </summary>
    public interface ITimerFactory
    {
        DateTime Now { get; }
        bool SignalAndWait(WaitHandle signalHandle, WaitHandle waitHandle, int timeoutMS);
        ITimer CreateTimer(TimerCallback callback, object state, long dueTime, long period);
        ITimer CreateTimer(TimerCallback callback, object state, TimeSpan delay, TimeSpan period);
    }

    /// <summary>
    /// A timer that raises Ticked every Interval milliseconds between Start and Stop.
    /// </summary>
    public interface ISimpleTimer : IDisposable
    {
        event EventHandler Ticked;
        void Start();
        void Stop();
        int Interval { get; set; }
    }
}
