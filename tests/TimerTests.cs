/*
 * Checks that a PrivateThreadTimer's Ticked handler can Stop its own timer. Even with a 60000 ms
 * interval, the 5-second wait expects the first tick soon after Start.
 */
using System.Threading;
using Obrotro.Cds.CdsUtilities;
using Xunit;

namespace WorkstationAgent.Tests
{
    public class TimerTests
    {
        [Fact]
        public void ATickHandlerMayStopItsOwnTimer()
        {
            var timer = new PrivateThreadTimer("self-stopping", 60000);
            var stopped = new ManualResetEvent(false);
            timer.Ticked += delegate
            {
                timer.Stop();
                stopped.Set();
            };
            timer.Start();
            Assert.True(stopped.WaitOne(5000));
            timer.Dispose();
        }
    }
}
