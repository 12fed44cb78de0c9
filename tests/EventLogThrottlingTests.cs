/*
 * Checks how EventLogManager's group behaviours filter what reaches the event log, by writing
 * through a manager and then reading back the entries written under a unique source. EventIds
 * reads entries from files in an Application folder under TestHost.EventLogPath. Each file holds
 * one entry, is named by its sequence number and has "Source: " and "InstanceID: " lines. The
 * assertions run after the manager's using block ends, so everything the manager does on disposal
 * happens before the log is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obrotro.Cds.CdsUtilities;
using Obrotro.Cds.CdsUtilities.EventLogManagement;
using Xunit;
using Id = Obrotro.Cds.CdsUtilities.NTEventLog.EventId;

namespace WorkstationAgent.Tests
{
    public class EventLogThrottlingTests
    {
        public EventLogThrottlingTests()
        {
            TestHost.Init();
        }

        /// <summary>
        /// The event ids (without severity bits) written under a source, oldest first.
        /// </summary>
        internal static List<long> EventIds(string source)
        {
            // A missing folder yields an empty list instead of an exception.
            var ids = new List<long>();
            string folder = Path.Combine(TestHost.EventLogPath, "Application");
            if (!Directory.Exists(folder))
            {
                return ids;
            }
            // Files are ordered by their numeric name, so 10.log comes after 9.log. Plain string
            // order would put it first.
            foreach (string file in Directory.GetFiles(folder, "*.log").OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f))))
            {
                string[] lines = File.ReadAllLines(file);
                // Only files whose Source line matches this source exactly are counted, so entries
                // from other tests are skipped.
                if (lines.Any(l => l == "Source: " + source))
                {
                    string instance = lines.First(l => l.StartsWith("InstanceID: ")).Substring("InstanceID: ".Length);
                    // The mask keeps the low 30 bits. For example an instance of 0x800004BA
                    // becomes 0x4BA, which is 1210.
                    ids.Add(long.Parse(instance) & 0x3FFFFFFF);
                }
            }
            return ids;
        }

        [Fact]
        public void GroupBehavioursDecideWhatReachesTheEventLog()
        {
            string source = "Throttling " + Guid.NewGuid().ToString("N");
            using (EventLogManager manager = new EventLogManager(source))
            {
                manager.AddEventGroup("Plain");
                // The groups each get a different behaviour, and each group below receives its own
                // calls, so each stretch of the expected list is one group's result.
                manager.AddEventGroup("Silent", new SuppressAllMessages());
                manager.AddEventGroup("Repeats", new SuppressRepeatedMessage());
                manager.AddEventGroup("UntilProblems", new SuppressInfoMessagesUntilProblemsOccurs());
                // The arguments are a threshold of 2 in a two-minute window, with
                // HeartbeatRejected as the event to write once it is passed. Ten minutes of quiet
                // or a GoodRegister event lifts the suppression.
                manager.AddEventGroup("Burst", new SuppressEventGroupAfterNOccurrence(
                    2, TimeSpan.FromMinutes(2), Id.CdsEventWorkerAgentHeartbeatRejected, TimeSpan.FromMinutes(10), Id.CdsEventWorkerAgentGoodRegister));

                manager.DetectedInfo("Plain", Id.CdsEventWorkerAgentStarting);
                manager.DetectedInfo("Plain", Id.CdsEventWorkerAgentStarting);
                // The Silent group drops even errors, so this call adds nothing to the expected
                // list.
                manager.DetectedError("Silent", Id.CdsEventWorkerAgentBadWcf);

                manager.DetectedWarning("Repeats", Id.CdsEventWorkerAgentBadControllerDns, "ddc1");
                // Identical to the call before it, so it is dropped. The ddc2 warning differs only
                // in its argument and is written.
                manager.DetectedWarning("Repeats", Id.CdsEventWorkerAgentBadControllerDns, "ddc1");
                manager.DetectedWarning("Repeats", Id.CdsEventWorkerAgentBadControllerDns, "ddc2");

                manager.DetectedInfo("UntilProblems", Id.CdsEventWorkerAgentGoodWcf);
                manager.DetectedError("UntilProblems", Id.CdsEventWorkerAgentBadWcf);
                manager.DetectedInfo("UntilProblems", Id.CdsEventWorkerAgentGoodWcf);
                manager.DetectedInfo("UntilProblems", Id.CdsEventWorkerAgentGoodWcf);

                // Four warnings go to a group whose threshold is 2.
                for (int i = 0; i < 4; i++)
                {
                    manager.DetectedWarning("Burst", Id.CdsEventWorkerAgentHeartbeatFailed, i);
                }
            }

            // Expected: Plain's two Starting entries, the two distinct Repeats warnings, and two
            // of the four UntilProblems calls. These end with two entries of one id for Burst,
            // then a single different one once the threshold of two is passed, and nothing for the
            // fourth call.
            Assert.Equal(new long[]
            {
                1210, 1210,
                1219, 1219,
                1215, 1216,
                1207, 1207, 1208,
            }, EventIds(source).ToArray());
        }

        [Fact]
        public void ARepeatCanBeReportedOnceWithASuppressionEvent()
        {
            string source = "Suppression " + Guid.NewGuid().ToString("N");
            using (EventLogManager manager = new EventLogManager(source))
            {
                // Comparing by level and event id alone makes warnings with different text count
                // as repeats. The first repeat is reported once as CannotStartException, and Arg1
                // selects what that suppression event carries.
                manager.AddEventGroup("Startup", new SuppressRepeatedMessage(
                    EventComparisonCriteria.MessageLevel | EventComparisonCriteria.EventId,
                    Id.CdsEventWorkerAgentCannotStartException, SuppressEventArg.Arg1));

                manager.DetectedWarning("Startup", Id.CdsEventWorkerAgentStartupException, "first");
                // The second warning is a repeat despite its new argument, so it turns into the
                // single suppression entry. The third adds nothing.
                manager.DetectedWarning("Startup", Id.CdsEventWorkerAgentStartupException, "second");
                manager.DetectedWarning("Startup", Id.CdsEventWorkerAgentStartupException, "third");
                // An info event differs in level and id, so it is not a repeat and is written.
                manager.DetectedInfo("Startup", Id.CdsEventWorkerAgentStarting);
            }

            Assert.Equal(new long[] { 1202, 1200, 1210 }, EventIds(source).ToArray());
            // The test expects the constructor to reject comparison by event arguments alone with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => new SuppressRepeatedMessage(EventComparisonCriteria.EventArgs));
        }
    }
}
