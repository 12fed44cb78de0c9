using System;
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
                    created.SetValue("Port", 1494, RegistryValueKind.DWord);
                    created.SetValue("Name", "ddc1.example.test");
                }

                using (IRegistryKey key = registry.LocalMachine.OpenSubKey(path, true))
                {
                    Assert.Equal(1494, key.GetValue("Port"));
                    Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("Port"));
                    Assert.Equal("ddc1.example.test", key.GetValue("Name"));
                    Assert.Equal("none", key.GetValue("Missing", "none"));
                    key.DeleteValue("Name");
                    Assert.Null(key.GetValue("Name"));
                }

                Assert.Null(registry.LocalMachine.OpenSubKey(path + @"\Absent"));
                Assert.Equal(1494, registry.GetValue(@"HKEY_LOCAL_MACHINE\" + path, "Port", null));
            }
        }
    }
}
