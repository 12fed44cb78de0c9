using System;
using System.Threading;

namespace Obrotro.Cds.CdsUtilities
{
	/// <summary>
	/// Abstract rather than an interface, so test doubles can replace the real timer while sharing
	/// the Dispose pattern.
	/// </summary>
	public abstract class ITimer : IDisposable
	{
		protected ITimer() { }

		/// <summary>
		/// Changes the start time and the interval between method invocations for the old ITimer, using long to specify time intervals.
		/// </summary>
		/// <param name="dueTime">The amount of time to delay before the invoking the callback method specified when the ITimer was constructed, in milliseconds. Specify 0 to start immediately.</param>
		/// <param name="period">The time interval between invocations of the callback method specified when the Timer was constructed, in milliseconds.</param>
		public abstract void Change(long dueTime, long period);

		/// <summary>
		/// Changes the start time and the interval between method invocations for the old ITimer, using TimeSpan to specify time intervals.
		/// </summary>
		/// <param name="delay">The amount of time to delay before the invoking the callback method specified when the ITimer was constructed. Specify 0 to start immediately.</param>
		/// <param name="period">The time interval between invocations of the callback method specified when the ITimer was constructed. Specify ITimer.Never to disable periodic signaling.</param>
		public abstract void Change(TimeSpan delay, TimeSpan period);

		/// <summary>
		/// The variable used to implement IDisposable. A Derived method should implement this
		/// and dispose of the unmanaged resources in it.
		/// </summary>
		protected abstract void Dispose(bool isDisposing);

		/// <summary>
		/// Implements IDisposable by calling the proper Dispose.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Holds the TimeSpan to set an ITimer to never execute again.
		/// </summary>
		public static readonly TimeSpan Never = new TimeSpan(0, 0, 0, 0, Timeout.Infinite);
	}
}
