/*
 * Checks that the ICA stack controller starts a new connection attempt each time it is
 * initialized, including after an uninitialize. Progress is observed only through the event log,
 * because the controller gets a null first argument and has no service to reach.
 */
using System;
using System.Threading;
using Obrotro.Cds.CdsUtilities.EventLogManagement;
using Obrotro.Cds.WorkstationAgent;
using Xunit;

namespace WorkstationAgent.Tests
{
    public class IcaStackTests
    {
        /// <summary>
        /// With no ICA stack service to reach, each connection attempt writes an event-log entry.
        /// </summary>
        [Fact]
        public void TheIcaStackConnectsAgainWhenItIsInitializedAfterAnUninitialize()
        {
            TestHost.Init();
            string source = "Ica " + Guid.NewGuid().ToString("N");
            // The source is unique per run, so only this controller's entries are counted.
            using (var eventLog = new EventLogManager(source))
            using (var ica = new PorticaStackController(null, eventLog))
            {
                for (int attempt = 1; attempt <= 2; attempt++)
                {
                    // Initialize connects in the background, so the entry for this attempt may
                    // appear only after the call returns.
                    ica.Initialize(PorticaStackController.CommsStackId);
                    // Waits up to about five seconds, 100 polls of 50 ms, for the count to reach
                    // the attempt number.
                    for (int i = 0; i < 100 && EventLogThrottlingTests.EventIds(source).Count < attempt; i++)
                    {
                        Thread.Sleep(50);
                    }
                    // Exactly one new entry per attempt. A second Initialize that did not
                    // reconnect would leave the count at 1.
                    Assert.Equal(attempt, EventLogThrottlingTests.EventIds(source).Count);
                    // Uninitialize must reset the controller so the next Initialize tries again.
                    ica.Uninitialize();
                }
            }
        }
    }
}
