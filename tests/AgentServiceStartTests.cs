/*
 * Runs the real WorkstationAgent.exe under mono-service in a scratch folder, with its own
 * file-backed registry and event log. It then checks from the outside how far start-up got:
 * exactly two event-log entries, the order of three lines in the agent's log file, and the lock
 * file removed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace WorkstationAgent.Tests
{
    public class AgentServiceStartTests
    {
        /// <summary>
        /// Starts the agent as the README does. Under Mono WindowsIdentity.User is not implemented,
        /// so OnStart gets through the registry, the worker state cache and the event-log groups and
        /// then stops at the NetworkService identity check.
        /// </summary>
        [Fact]
        public void TheStartStopsAtTheIdentityCheckWithAStartupErrorInTheEventLog()
        {
            string run = Path.Combine(Path.GetTempPath(), "agent-start-" + Guid.NewGuid().ToString("N"));
            // The path is lowercase, and MONO_IOMAP=all below makes Mono match paths
            // case-insensitively, so the agent's mixed-case key names resolve to these folders.
            string agentKey = Path.Combine(run, "registry", "software", "obrotro", "virtualdesktopagent");
            Directory.CreateDirectory(Path.Combine(agentKey, "state"));
            Directory.CreateDirectory(Path.Combine(run, "eventlog"));
            // ListOfDDCs is given one controller name, localhost, as a string value in the
            // file-backed registry.
            File.WriteAllText(Path.Combine(agentKey, "values.xml"), "<values><value name=\"ListOfDDCs\" type=\"string\">localhost</value></values>");

            string exe = Path.Combine(Path.GetDirectoryName(typeof(Obrotro.Cds.WorkstationAgent.CdfModule).Assembly.Location), "WorkstationAgent.exe");
            // -l names the lock file and -d the working folder, which is also where
            // WorkstationAgent.log is read from below.
            var start = new ProcessStartInfo("mono-service", "-l:" + Path.Combine(run, "agent.lock") + " -d:" + run + " " + exe);
            start.UseShellExecute = false;
            // These variables point Mono's registry and its local event log at the scratch
            // folders.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(run, "registry");
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(run, "eventlog");
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process service = Process.Start(start))
            {
                Assert.True(service.WaitForExit(30000));
            }

            string[] entries = null;
            // Event-log entries are separate .log files that may appear after the process exits.
            // The loop polls every 100 ms for up to 30 seconds until two exist, reading them
            // sorted by file name.
            for (int i = 0; i < 300 && (entries == null || entries.Length < 2); i++)
            {
                Thread.Sleep(100);
                string application = Path.Combine(run, "eventlog", "Application");
                entries = Directory.Exists(application) ? Directory.GetFiles(application, "*.log").OrderBy(f => f).Select(File.ReadAllText).ToArray() : null;
            }
            Assert.Equal(2, entries.Length);
            // The top two bits carry the severity in the Windows message-ID layout: 1L << 30 makes
            // 1210 into 1073743034 (informational), and 3L << 30 makes 1200 into 3221226672
            // (error), which is the startup failure entry.
            Assert.Contains("InstanceID: " + (1210 | (1L << 30)), entries[0]);
            Assert.Contains("InstanceID: " + (1200 | (3L << 30)), entries[1]);
            Assert.Contains("Source: Obrotro Desktop Service", entries[1]);
            Assert.Contains("System.NotImplementedException", entries[1]);

            string log = File.ReadAllText(Path.Combine(run, "WorkstationAgent.log"));
            // The default-setting line must come after OnStart was entered and before the
            // exception line, showing that configuration was read before the identity check
            // failed.
            Assert.True(log.IndexOf("AgentService.OnStart entered") < log.IndexOf("Setting Suppress per controller authorization messages Configuration to default True"));
            Assert.True(log.IndexOf("Setting Suppress per controller authorization messages Configuration to default True") < log.IndexOf("Exception while starting workstation agent service: System.NotImplementedException"));
            // mono-service removes its lock file once OnStart has returned, after the entries above.
            for (int i = 0; i < 100 && File.Exists(Path.Combine(run, "agent.lock")); i++)
            {
                Thread.Sleep(100);
            }
            Assert.False(File.Exists(Path.Combine(run, "agent.lock")));
        }
    }
}
