using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace Obrotro.Cds.CdsUtilities
{
    /// <summary>
    /// Real clock and timers; Now is UTC, so code that compares against it must use UTC times too.
    /// </summary>
    public class Win32TimerFactory : ITimerFactory
    {
        /// <summary>
        /// Gets the current DateTime.UtcNow.
        /// </summary>
        public DateTime Now
        {
            get { return DateTime.UtcNow; }
        }

        /// <summary>
        /// This call signals a waitable object and waits for a specified interval.
        /// Executes a standard Win32 method.
        /// </summary>
        /// <param name="signalHandle">Handle to the synchronization object to be signaled.</param>
        /// <param name="waitHandle">Handle to the synchronization object to wait for.</param>
        /// <param name="timeoutMS">Length of time to wait.</param>
        /// <returns>True if the wait completed without timing-out, false otherwise.</returns>
        public bool SignalAndWait(WaitHandle signalHandle, WaitHandle waitHandle, int timeoutMS)
        {
            // Signals one handle and waits on the other in a single step, so no other thread can
            // run between the signal and the start of the wait. exitContext is false.
            return WaitHandle.SignalAndWait(signalHandle, waitHandle, timeoutMS, false);
        }

        /// <summary>
        /// Creates an ITimer according to the parameters given.
        /// </summary>
        /// <param name="callback">A TimerCallBack delegate that represents a method to be executed.</param>
        /// <param name="state">An object containing information to be used by the callback method, or null.</param>
        /// <param name="dueTime">The amount of time to delay before callback is invoked, in milliseconds. Specify 0 to start immediately.</param>
        /// <param name="period">The time interval between invocations of callback, in milliseconds. Specify Timeout.Infinite to disable periodic signaling.</param>
        /// <returns>The newly created ITimer.</returns>
        public ITimer CreateTimer(TimerCallback callback, object state, long dueTime, long period)
        {
            return new Win32Timer(callback, state, dueTime, period);
        }

        /// <summary>
        /// Creates an ITimer according to the parameters given.
        /// </summary>
        /// <param name="callback">A TimerCallBack delegate that represents a method to be executed.</param>
        /// <param name="state">An object containing information to be used by the callback method, or null.</param>
        /// <param name="delay">The amount of time to delay before callback is invoked. Specify 0 to start immediately.</param>
        /// <param name="period">The time interval between invocations of callback. Specify ITimer.Never to disable periodic signaling.</param>
        /// <returns>The newly created ITimer.</returns>
        public ITimer CreateTimer(TimerCallback callback, object state, TimeSpan delay, TimeSpan period)
        {
            return new Win32Timer(callback, state, delay, period);
        }

        private sealed class Win32Timer : ITimer
        {
            private readonly Timer timer;

            public Win32Timer(TimerCallback callback, object state, long dueTime, long period)
            {
                // Starts immediately per dueTime; the callback may run on a thread-pool thread
                // before this constructor returns to the caller.
                timer = new Timer(callback, state, dueTime, period);
            }
            public Win32Timer(TimerCallback callback, object state, TimeSpan delay, TimeSpan period)
            {
                timer = new Timer(callback, state, delay, period);
            }

            public override void Change(long dueTime, long period)
            {
                timer.Change(dueTime, period);
            }

            public override void Change(TimeSpan delay, TimeSpan period)
            {
                timer.Change(delay, period);
            }

            /// <summary>
            /// Disposes the timer whatever isDisposing is; that is harmless here only because this
            /// class has no finalizer, so Dispose(true) is the only caller.
            /// </summary>
            protected override void Dispose(bool isDisposing)
            {
                timer.Dispose();
            }
        }
    }
}
