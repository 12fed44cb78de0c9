using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorkstationAgent.Tests
{
    /// <summary>
    /// Points Mono's registry and event log at folders of this test run; called before either is
    /// first used.
    /// </summary>
    internal static class TestHost
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid().ToString("N"));

        public static string RegistryPath
        {
            get { return Path.Combine(Root, "registry"); }
        }

        public static string EventLogPath
        {
            get { return Path.Combine(Root, "eventlog"); }
        }

        static TestHost()
        {
            Directory.CreateDirectory(RegistryPath);
            Directory.CreateDirectory(EventLogPath);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryPath);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogPath);
        }

        public static void Init()
        {
        }
    }
}
