/*
 * Exercises the shared DataStore singleton's per-worker key/value data through pattern queries,
 * deletes and change listeners. Every test registers a worker under a new GUID-based id, so tests
 * running against the one instance never read each other's data. Deletes and listener callbacks
 * take effect on the worker's own event thread. The tests therefore poll or wait on an
 * AutoResetEvent, with a five-second limit, instead of asserting straight after a write.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Obrotro.Cds.CdsController.DynamicDataStore;
using Xunit;

namespace WorkstationAgent.Tests
{
    public class DynamicDataStoreTests
    {
        /// <summary>
        /// Registers four entries for a new worker. Two of them match "Session.*.State", and one is
        /// three elements long without being a session state.
        /// </summary>
        private static string NewWorker()
        {
            string workerId = "Worker-" + Guid.NewGuid().ToString("N");
            DataStore.Instance.AddWorkerRegistration(workerId, new List<DataEntry>
            {
                new DataEntry("Session.1.State", "Active"),
                new DataEntry("Session.1.User", "alice"),
                new DataEntry("Session.2.State", "Connecting"),
                new DataEntry("Workstation.State", "Available"),
            }, 1);
            return workerId;
        }

        /// <summary>A listener that records each event's type and key element, then sets done.</summary>
        private static DataStoreEventHandler Recorder(List<string> heard, AutoResetEvent done)
        {
            // Runs on the store's event thread, not the test thread, so the list is locked against
            // the test's final read.
            return delegate(DataStoreEventArgs args)
            {
                lock (heard)
                {
                    heard.Add(args.Type + " " + args.EventKeyElement);
                }
                // Set only after the entry is recorded, so a successful WaitOne guarantees the
                // entry is already in the list.
                done.Set();
            };
        }

        [Fact]
        public void WorkerDataIsQueriedByPatternAndDeleted()
        {
            string workerId = NewWorker();
            DataStore store = DataStore.Instance;

            // "*" stands for one element, so Session.1.State and Session.2.State match but
            // Workstation.State does not.
            IDictionary<string, object> states = store.Query(workerId, "Session.*.State");
            Assert.Equal(2, states.Count);
            Assert.Equal("Active", states["Session.1.State"]);
            Assert.Equal("Connecting", states["Session.2.State"]);

            // Each group lists alternatives for one element. Workstation.State has only two
            // elements, and Session.1.State ends in State, not User or Other, so only
            // Session.1.User matches.
            IDictionary<string, object> alternatives = store.Query(workerId, "(Session|Workstation).(1|State).(User|Other)");
            Assert.Equal(new[] { "Session.1.User" }, new List<string>(alternatives.Keys).ToArray());

            // Deleted data stays visible until the worker's event thread has processed the delete.
            store.DeleteWorkerData(workerId, "Session.1.State");
            // Polls at most 100 times, 50 ms apart, which gives the delete about five seconds to
            // be processed.
            for (int i = 0; i < 100 && store.Query(workerId, "Session.1.State").Count > 0; i++)
            {
                Thread.Sleep(50);
            }
            Assert.Empty(store.Query(workerId, "Session.1.State"));
            // A deleted key throws KeyNotFoundException instead of returning null.
            Assert.Throws<KeyNotFoundException>(() => store.GetWorkerData(workerId, "Session.1.State"));
            // Deleting one key leaves its siblings in place.
            Assert.Equal("alice", store.GetWorkerData(workerId, "Session.1.User"));
        }

        [Fact]
        public void ListenersHearAddUpdateAndDeleteWithTheKeyElement()
        {
            string workerId = NewWorker();
            DataStore store = DataStore.Instance;
            var heard = new List<string>();
            var done = new AutoResetEvent(false);
            DataStoreEventHandler handler = Recorder(heard, done);
            // The listener stays registered on the shared singleton until the finally block
            // removes it.
            store.AddWorkerEventListener("Session.*.State", handler, 1, null);
            try
            {
                // A key not seen before is reported as Add, and the element matched by "*" is
                // reported as the key element, here "3".
                store.UpdateWorkerData(workerId, "Session.3.State", "Connecting");
                Assert.True(done.WaitOne(5000));
                store.UpdateWorkerData(workerId, "Session.3.State", "Active");
                Assert.True(done.WaitOne(5000));
                store.DeleteWorkerData(workerId, "Session.3.State");
                Assert.True(done.WaitOne(5000));
                // Session.3.User does not match "Session.*.State", so no event is expected. A
                // short 300 ms wait is enough to show that.
                store.UpdateWorkerData(workerId, "Session.3.User", "bob");
                Assert.False(done.WaitOne(300));
            }
            finally
            {
                // Removal is in finally so a failed assertion does not leave the handler attached
                // to the singleton for later tests.
                store.RemoveWorkerEventListener("Session.*.State", handler, 1, null);
            }
            // The events arrive in the order the writes were made.
            Assert.Equal(new[] { "Add 3", "Update 3", "Delete 3" }, heard.ToArray());
        }

        [Fact]
        public void AListenerOnAParentPathHearsTheDeleteOfAKeyBelowItAsItHearsItsUpdate()
        {
            string workerId = NewWorker();
            DataStore store = DataStore.Instance;
            var heard = new List<string>();
            var done = new AutoResetEvent(false);
            DataStoreEventHandler handler = Recorder(heard, done);
            // The pattern is shorter than the keys written below. This checks how listeners on a
            // parent path hear keys nested under it.
            store.AddWorkerEventListener("Session.*", handler, 1, null);
            try
            {
                // Session.1.Client.Name is new, yet a parent-path listener is expected to hear
                // "Update 1" rather than Add.
                store.UpdateWorkerData(workerId, "Session.1.Client.Name", "client-1");
                Assert.True(done.WaitOne(5000));
                store.DeleteWorkerData(workerId, "Session.1.Client.Name");
                Assert.True(done.WaitOne(5000));
            }
            finally
            {
                store.RemoveWorkerEventListener("Session.*", handler, 1, null);
            }
            // The key element is "1", the element matched by "*", not the deeper Client.Name part.
            Assert.Equal(new[] { "Update 1", "Delete 1" }, heard.ToArray());
        }

        [Fact]
        public void AnUnknownWorkerRaisesWorkerNotFound()
        {
            // Unknown worker ids fail with WorkerNotFoundException for reads and writes alike,
            // instead of returning empty results.
            Assert.Throws<WorkerNotFoundException>(() => DataStore.Instance.Query("no-such-worker", "*"));
            Assert.Throws<WorkerNotFoundException>(() => DataStore.Instance.UpdateWorkerData("no-such-worker", "A", 1));
        }
    }
}
