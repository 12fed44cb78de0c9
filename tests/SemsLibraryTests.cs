/*
 * The test class itself plays the monitoring service that hosts the SEMS library. It implements
 * every interface the library calls back into, so tests pass this wherever the library wants a
 * factory, tracer, process tree, path mapper, device access, registry access or session manager.
 * Each callback appends a line to calls under a lock, because the device reader calls in from its
 * own thread. A test then compares the whole list with the order it expects, and the ends of that
 * list must be the device open and close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Obrotro.Euem.Sems.ComLibrary;
using Obrotro.Euem.Sems.Library;
using Obrotro.Euem.Sems.Library.Tracing;
using Xunit;

namespace WorkstationAgent.Tests
{
    /// <summary>
    /// Acts as the monitoring service that uses the library: it hands in the factory, the device,
    /// the registry and the COM session manager, and records what the library does with them.
    /// </summary>
    public class SemsLibraryTests : ISemsObjectFactory, ISemsTrace, ISemsProcessTree, ISemsProcessPathMapper,
        IDeviceExternalSupport, ISemsExternalRegistryAccess, ISessionManager, IServerStartupMetrics
    {
        /// <summary>
        /// Shared by the test thread and the device reader thread, so it is only touched through
        /// Record and Seen, which lock it.
        /// </summary>
        private readonly List<string> calls = new List<string>();
        /// <summary>
        /// Filled in when the library registers for explorer notifications. The test then raises a
        /// launch by invoking it directly.
        /// </summary>
        private EventHandler<SemsExplorerLaunchEventArgs> explorerHandler;
        /// <summary>
        /// The one stream OpenDevice hands out. CloseDevice disposes it, which releases any blocked
        /// Read.
        /// </summary>
        private readonly DeviceStream device = new DeviceStream();

        public SemsLibraryTests()
        {
            TestHost.Init();
        }

        [Fact]
        public void RegistryAccessReadsEntriesAndSubKeysUnderItsBaseKey()
        {
            // Writes the entries that RegistryAccess is expected to find under its base key,
            // including a Sessions subkey.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Obrotro\EUEM"))
            {
                key.SetValue("Server", "euem.example.test");
                key.SetValue("Port", 8123, RegistryValueKind.DWord);
                key.CreateSubKey("Sessions").SetValue("Limit", 4, RegistryValueKind.DWord);
            }

            // The access object reaches HKLM through OpenHklmRegistry on this class.
            using (var access = new RegistryAccess(this, this))
            {
                Assert.Equal("euem.example.test", access.GetStringEntry("Server"));
                // DWORDs come back as uint, so the expected value is written 8123u.
                Assert.Equal(8123u, access.GetDwordEntry("Port"));
                // Server holds a string, so a DWORD read falls back to the default 7 rather than
                // converting.
                Assert.Equal(7u, access.GetDwordEntry("Server", 7));
                Assert.Equal("none", access.GetStringEntry("Missing", "none"));
                Assert.Throws<EuemRegistryEntryMissingException>(() => access.GetStringEntry("Missing"));
                // Without a default, reading a value of the wrong type throws the same
                // missing-entry exception as a missing value.
                Assert.Throws<EuemRegistryEntryMissingException>(() => access.GetDwordEntry("Server"));
                // Subkey names are compared ignoring case.
                Assert.Contains("Sessions", access.SubKeys, StringComparer.OrdinalIgnoreCase);
                using (ISemsRegistryAccessor sessions = access.OpenSubKey("Sessions"))
                {
                    Assert.Equal(4u, sessions.GetDwordEntry("Limit"));
                }
                // An absent subkey yields null, not an exception.
                Assert.Null(access.OpenSubKey("Absent"));
            }
        }

        [Fact]
        public void DeviceRecordsBecomeProcessTreeCallsAndExplorerLaunchesAreRecorded()
        {
            // Builds the bytes the reader gets on its first Read: two records. Each begins with an
            // int (1, then 0). The expected calls turn the first into "add 4242 4 explorer.exe"
            // and the second into "died 17".
            var records = new MemoryStream();
            var writer = new BinaryWriter(records, Encoding.Unicode);
            writer.Write(1);
            writer.Write(4242u);
            writer.Write(4u);
            // The path length is in bytes. "explorer.exe" is 12 characters plus a terminator, so
            // 13 UTF-16 chars give 26.
            writer.Write((short)(("explorer.exe".Length + 1) * 2));
            // The writer was created with Encoding.Unicode, so these chars are written as UTF-16,
            // matching the byte count before them.
            writer.Write("explorer.exe\0".ToCharArray());
            writer.Write(0);
            writer.Write(17u);
            // Set before the reader starts, so the first Read returns these bytes.
            device.Data = records.ToArray();

            using (var support = new ProcessNotificationSupport(this, this, this))
            {
                // The reader opens the device and issues its register and start control calls
                // before the records are read.
                support.StartDeviceReader();
                // Wait until the reader has taken the data. The calls it makes from those records
                // follow on its thread.
                Assert.True(device.Consumed.WaitOne(5000));
                // "ioctl finished 17" is the reader's last call for the data, so polling for it
                // makes sure every record is processed before the path is looked up.
                for (int i = 0; i < 100 && !Seen("ioctl finished 17"); i++)
                {
                    Thread.Sleep(50);
                }
                // The path from the add record is passed through MapPath, which prefixes
                // C:\Windows\.
                Assert.Equal(@"C:\Windows\explorer.exe", support.GetDirectProcessExecutionPath(4242));
                // Sets session 3 for process 4242. The recorded "True" shows the library holds the
                // monitor of the process-tree object (this) while it calls SetProcessSession.
                support.SetProcessSession(4242, 3);
                // Simulates explorer starting in session 3. The expected list puts the metrics
                // lookup and the launch after the session call.
                explorerHandler(this, new SemsExplorerLaunchEventArgs(4242, 3));
                // Issues the stop control call. Disposing support afterwards closes the device,
                // which produces "close" last.
                support.StopDeviceReader();
            }

            Assert.Equal(new[]
            {
                "open \\\\.\\CtxRMPN",
                "ioctl register 1",
                "ioctl start",
                "add 4242 4 explorer.exe",
                "died 17",
                "ioctl finished 17",
                "session 4242 3 under the reader's lock True",
                "metrics 3 WinSta-3",
                "launch 4242",
                "ioctl stop",
                "close",
            }, calls.ToArray());
        }

        private bool Seen(string call)
        {
            lock (calls)
            {
                return calls.Contains(call);
            }
        }

        private void Record(string call)
        {
            lock (calls)
            {
                calls.Add(call);
            }
        }

        /// <summary>
        /// Gives its data on the first read, then blocks like the driver until it is closed.
        /// </summary>
        private class DeviceStream : Stream
        {
            public byte[] Data;
            public readonly ManualResetEvent Consumed = new ManualResetEvent(false);
            private readonly ManualResetEvent closed = new ManualResetEvent(false);

            /// <summary>
            /// The first call copies all of Data and assumes the buffer can hold it. Later calls
            /// block until disposal and then return 0, which a reader sees as end of stream.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                if (Data != null)
                {
                    int n = Data.Length;
                    Array.Copy(Data, 0, buffer, offset, n);
                    // Cleared so every later read takes the blocking path.
                    Data = null;
                    Consumed.Set();
                    return n;
                }
                closed.WaitOne();
                return 0;
            }

            protected override void Dispose(bool disposing)
            {
                // Releases a reader blocked in Read so its thread can finish when the device is
                // closed.
                closed.Set();
                base.Dispose(disposing);
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }

        public ISemsTrace CreateISemsTrace() { return this; }
        public ISemsProcessTree CreateISemsProcessTree() { return this; }
        public ISemsProcessPathMapper CreateISemsProcessPathMapper() { return this; }
        /// <summary>
        /// Trace output is dropped.
        /// </summary>
        public void WriteLine(SemsTraceComponent component, SemsTraceMetric metric, string format, params object[] args) { }

        public void RegisterForExplorerNotification(EventHandler<SemsExplorerLaunchEventArgs> handler) { explorerHandler = handler; }
        public void AddProcess(uint processId, uint parentProcessId, string path) { Record("add " + processId + " " + parentProcessId + " " + path); }
        public void ProcessDied(uint processId) { Record("died " + processId); }
        /// <summary>
        /// Every process reports the same single tree path.
        /// </summary>
        public IList<string> GetTreePaths(uint processId) { return new[] { "explorer.exe" }; }
        public void RegisterForNewChildProcessNotification(uint cookie, uint parentProcessId, EventHandler<SemsNewChildProcessEventArgs> handler) { }
        public void DeregisterForAllNewChildProcessNotification(uint cookie) { }
        /// <summary>
        /// Monitor.IsEntered checks whether the calling thread holds the lock on this object at the
        /// moment of the call.
        /// </summary>
        public void SetProcessSession(uint processId, uint sessionId) { Record("session " + processId + " " + sessionId + " under the reader's lock " + Monitor.IsEntered(this)); }
        public void Initialize() { }
        public string MapPath(string path) { return @"C:\Windows\" + path; }

        public Stream OpenDevice(string deviceName) { Record("open " + deviceName); return device; }
        /// <summary>
        /// Disposing the stream sets closed, which ends the reader's blocked Read.
        /// </summary>
        public void CloseDevice(Stream stream) { Record("close"); stream.Dispose(); }

        public void IOControl(Stream stream, uint controlCode, byte[] inBuffer, byte[] outBuffer)
        {
            string[] names = { "register", "getpath", "start", "stop", "finished" };
            // Takes the function field, bits 2 to 13, of a Windows control code. For example
            // 0x222008 gives (0x222008 >> 2) & 0xFFF = 0x802 = 2050, which indexes "start".
            uint function = (controlCode >> 2) & 0xFFF;
            // The first function number is 2048, so it maps to index 0. When an input buffer is
            // present, its first four bytes are logged as an int, for example "register 1".
            Record("ioctl " + names[function - 2048] + (inBuffer == null ? "" : " " + BitConverter.ToInt32(inBuffer, 0)));
        }

        public RegistryKey OpenHklmRegistry(string keyName) { return Registry.LocalMachine.OpenSubKey(keyName); }
        /// <summary>
        /// The session id and window station name are recorded, so the expected "metrics 3
        /// WinSta-3" shows the library looked up the name for session 3 itself.
        /// </summary>
        public IServerStartupMetrics ServerStartupMetrics(int sessionId, string winstationName) { Record("metrics " + sessionId + " " + winstationName); return this; }
        /// <summary>
        /// Gives a predictable name, "WinSta-" plus the id, that the metrics call can be checked
        /// against.
        /// </summary>
        public string GetWinstationNameForSession(uint sessionId) { return "WinSta-" + sessionId; }
        public void RecordApplicationLaunchStart(uint processId, string applicationName, uint tickCount) { Record("launch " + processId); }
    }
}
