/*
 * Exercises the Win32Registry wrapper and RegistryDataManager against real HKLM keys under a
 * GUID-named path, so runs never share keys. The first test covers writing, reading, value kinds,
 * defaults and absent keys. The second checks that a blocking change wait ends with false, not an
 * exception, when its key is closed on another thread or never existed.
 */
using System;
using System.Threading;
using Microsoft.Win32;
using Obrotro.Cds.CdsUtilities;
using Xunit;

namespace WorkstationAgent.Tests
{
    public class RegistryTests
    {
        public RegistryTests()
        {
            TestHost.Init();
        }

        [Fact]
        public void AValueWrittenThroughAKeyIsReadBackAndAMissingKeyIsNull()
        {
            string path = @"Software\Obrotro\Tests\" + Guid.NewGuid().ToString("N");
            using (Win32Registry registry = new Win32Registry())
            {
                using (IRegistryKey created = registry.LocalMachine.CreateSubKey(path))
                {
                    // Written with an explicit DWORD kind, so it reads back as a boxed int of
                    // 1494.
                    created.SetValue("Port", 1494, RegistryValueKind.DWord);
                    // With no kind given, a string is stored as a string value.
                    created.SetValue("Name", "ddc1.example.test");
                }

                // Opened writable (true), which DeleteValue below needs.
                using (IRegistryKey key = registry.LocalMachine.OpenSubKey(path, true))
                {
                    Assert.Equal(1494, key.GetValue("Port"));
                    Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("Port"));
                    Assert.Equal("ddc1.example.test", key.GetValue("Name"));
                    // A missing value returns the supplied default, "none", instead of null.
                    Assert.Equal("none", key.GetValue("Missing", "none"));
                    key.DeleteValue("Name");
                    Assert.Null(key.GetValue("Name"));
                }

                // An absent subkey gives null rather than an exception.
                Assert.Null(registry.LocalMachine.OpenSubKey(path + @"\Absent"));
                // The static-style lookup takes a full path that starts with the hive name and
                // reads the same value.
                Assert.Equal(1494, registry.GetValue(@"HKEY_LOCAL_MACHINE\" + path, "Port", null));
            }
        }

        [Fact]
        public void AWaitForAChangeEndsFalseWhenItsKeyIsClosedOrMissing()
        {
            string path = @"Software\Obrotro\Tests\" + Guid.NewGuid().ToString("N");
            using (Win32Registry registry = new Win32Registry())
            {
                // The key is not disposed by a using block because the waiter thread uses it and
                // the main thread closes it.
                IRegistryKey key = registry.LocalMachine.CreateSubKey(path);
                // Stays null if the wait never returns, which separates a hang from a false
                // result.
                bool? changed = null;
                Exception failure = null;
                var waiter = new Thread(() =>
                {
                    try
                    {
                        // Blocks the waiter thread until a value under the key changes or the wait
                        // is ended another way.
                        changed = key.WaitForKeyValuesChange(true, RegistryNotifyFilters.ValueChange);
                    }
                    catch (Exception e)
                    {
                        failure = e;
                    }
                });
                waiter.Start();
                // Gives the waiter time to enter the wait before the key is closed.
                Thread.Sleep(500);
                // Closing the key from another thread is what must end the wait.
                key.Close();
                // The thread must finish within five seconds. After Join, the values the thread
                // assigned are visible here.
                Assert.True(waiter.Join(5000));
                Assert.Null(failure);
                // Closing the key counts as no change: false, with no exception.
                Assert.False(changed);
            }

            using (var manager = new RegistryDataManager(new Win32Registry().LocalMachine))
            {
                // A path that does not exist returns false at once instead of waiting.
                Assert.False(manager.WaitForRegistryChange(path + @"\Absent"));
            }
        }
    }
}
