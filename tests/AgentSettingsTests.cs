/*
 * Checks how the agent's settings types turn registry values and XML into the values the agent
 * runs with. Each test first writes its own input, either HKLM registry keys or an XML string.
 * Most keys go under a fresh GUID-named root, so runs never see one another's keys. The test then
 * builds the type under test and asserts on what it exposes. The last test reads the event log
 * back through EventLogThrottlingTests.EventIds, so it depends on that helper's file layout.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Xml;
using Microsoft.Win32;
using Obrotro.Cds.CdsController.DynamicDataStore;
using Obrotro.Cds.CdsController.Portica;
using Obrotro.Cds.CdsUtilities;
using Obrotro.Cds.CdsUtilities.EventLogManagement;
using Obrotro.Cds.WorkstationAgent;
using Xunit;

namespace WorkstationAgent.Tests
{
    public class AgentSettingsTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so TestHost.Init runs before each test in
        /// the class.
        /// </summary>
        public AgentSettingsTests()
        {
            TestHost.Init();
        }

        /// <summary>
        /// Writes the given values under HKLM\path, then returns a second handle to the key through
        /// the Win32Registry wrapper. The settings types take IRegistryKey, not a raw RegistryKey.
        /// The key is created if missing, and existing values with the same names are overwritten.
        /// </summary>
        private static IRegistryKey Key(string path, IDictionary<string, object> values)
        {
            // The raw RegistryKey is closed at the end of the using block, so the values are
            // written before the wrapper reopens the key.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
            {
                foreach (var value in values)
                {
                    // Boxed ints become DWORDs and everything else is stored as a string. A value
                    // such as 30 is therefore read back as a number, not as the text "30".
                    key.SetValue(value.Key, value.Value, value.Value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
                }
            }
            // Returns a read-only handle because OpenSubKey is called without the writable flag,
            // which is all the cache needs.
            return new Win32Registry().LocalMachine.OpenSubKey(path);
        }

        [Fact]
        public void TheWorkerStateCacheReadsItsSettingsFromTheMachineAndPolicyKeys()
        {
            // Every later key hangs off this root, so each run of the test starts from keys no
            // other run wrote.
            string root = @"Software\Obrotro\Tests\" + Guid.NewGuid().ToString("N");
            // The machine key carries the baseline. ListOfDDCs has a double space and a trailing
            // tab, which the cache must treat as plain separators.
            IRegistryKey machine = Key(root + @"\Machine", new Dictionary<string, object>
            {
                { "FarmGUID", "machine-farm" },
                { "ListOfDDCs", "ddc1.example.test  ddc2.example.test\t" },
                { "ListOfSIDs", "S-1-5-21-1-2-3-1001 S-1-5-21-1-2-3-1002" },
                { "StartUpRetryDelaySec", 30 },
            });
            // The policy key repeats FarmGUID and StartUpRetryDelaySec with different values. This
            // shows which settings policy overrides and which it does not.
            IRegistryKey policy = Key(root + @"\Policy", new Dictionary<string, object>
            {
                { "FarmGUID", "policy-farm" },
                { "StartUpRetryDelaySec", 5 },
            });
            // The suppression switch for brokered-session messages is written under the policy key
            // only.
            Key(root + @"\Policy\EventLogControl\BrokeredSessionState", new Dictionary<string, object> { { "SuppressRepeatedMessage", 1 } });
            // The registration threshold is written under the machine key. This checks that this
            // group's settings are read from there.
            Key(root + @"\Machine\EventLogControl\Registration", new Dictionary<string, object> { { "SuppressThresholdCount", 5 } });

            // The cache gets both keys and is disposed at the end of the block.
            using (var cache = new WorkerStateCache(machine, policy))
            {
                // Both keys set FarmGUID, and the policy value "policy-farm" wins over
                // "machine-farm".
                Assert.Equal("policy-farm", cache.OrganizationalUnitGuid);
                // "ddc1.example.test  ddc2.example.test\t" yields exactly two names, so empty
                // pieces from repeated whitespace and the trailing tab are dropped.
                Assert.Equal(new[] { "ddc1.example.test", "ddc2.example.test" }, cache.HardCodedControllers);
                Assert.Equal(new[] { "S-1-5-21-1-2-3-1001", "S-1-5-21-1-2-3-1002" }, cache.HardCodedSids);
                // Policy sets 5 and machine sets 30, yet 30 is expected, so this setting is taken
                // from the machine key even when policy has it.
                Assert.Equal(30, cache.StartupRetryDelayInSeconds);
                // Neither key sets these two values, so 240 and 600 are the cache's defaults.
                Assert.Equal(240, cache.MaxStartupRetryDelayDeltaInSeconds);
                Assert.Equal(600, cache.MaxRegistrationRetryPeriodInSeconds);
                // True comes from SuppressRepeatedMessage=1 under
                // Policy\EventLogControl\BrokeredSessionState.
                Assert.True(cache.SuppressBrokeredSessionMessages);
                // Nothing under this root sets startup suppression, so true is its default.
                Assert.True(cache.SuppressServiceStartupMessages);
                // The count 5 comes from the machine key's Registration subkey, while the
                // two-minute window keeps its default.
                Assert.Equal(5, cache.PerControllerRegistrationTimeBasedSuppressConfig.SuppressThresholdCount);
                Assert.Equal(TimeSpan.FromMinutes(2), cache.PerControllerRegistrationTimeBasedSuppressConfig.ThresholdWindowDuration);
                // Nothing configures controller authorization, so a threshold of 3 and a
                // ten-minute quiet period are the defaults.
                Assert.Equal(3, cache.ControllerAuthorizationTimeBasedSuppressConfig.SuppressThresholdCount);
                Assert.Equal(TimeSpan.FromMinutes(10), cache.ControllerAuthorizationTimeBasedSuppressConfig.RemoveSuppressQuietDuration);
            }

            // An empty FarmGUID in policy checks the fallback, and this policy key has no
            // EventLogControl subkey.
            IRegistryKey emptyPolicy = Key(root + @"\EmptyPolicy", new Dictionary<string, object> { { "FarmGUID", "" } });
            // A fresh machine handle is opened instead of reusing the one given to the cache that
            // was just disposed.
            using (var cache = new WorkerStateCache(new Win32Registry().LocalMachine.OpenSubKey(root + @"\Machine"), emptyPolicy))
            {
                // The empty policy value is ignored and the machine's FarmGUID is used.
                Assert.Equal("machine-farm", cache.OrganizationalUnitGuid);
                // False, even though the machine key has an EventLogControl subkey, because the
                // brokered-session switch is read from policy only.
                Assert.False(cache.SuppressBrokeredSessionMessages);
            }
        }

        [Fact]
        public void AnAnnoyanceProfileIsReadFromItsXml()
        {
            // The flag passed as false lets the profile keep defaults for anything the XML leaves
            // out.
            var periodic = new AnnoyanceProfile("<AnnoyanceProfile IsPeriodic=\"true\" Interval=\"60000\"><WindowTitle>Licence</WindowTitle><Message>Unlicensed</Message></AnnoyanceProfile>", false);
            Assert.False(periodic.IsLogOn);
            Assert.True(periodic.IsPeriodic);
            Assert.Equal(60000, periodic.Interval);
            Assert.Equal("Licence", periodic.WindowTitle);
            Assert.Equal("Unlicensed", periodic.Message);

            // IsLogOn="1" reads as true, so the boolean parsing accepts 1 as well as "true".
            var bare = new AnnoyanceProfile("<AnnoyanceProfile IsLogOn=\"1\"/>", false);
            Assert.True(bare.IsLogOn);
            // With no Interval attribute the interval is 0, and with no Message element the
            // message is an empty string, not null.
            Assert.Equal(0, bare.Interval);
            Assert.Equal(string.Empty, bare.Message);
            // With the second argument true, an element with no attributes is rejected with
            // FormatException instead of taking defaults.
            Assert.Throws<FormatException>(() => new AnnoyanceProfile("<AnnoyanceProfile/>", true));
            // Text that is not XML surfaces the parser's XmlException unchanged.
            Assert.Throws<XmlException>(() => new AnnoyanceProfile("not xml", false));
        }

        [Fact]
        public void LocalIcaPolicyReplacesTheControllersSettings()
        {
            // Writes local ICA policy values straight into HKLM. The helper is expected to find
            // them there without being given a path.
            using (RegistryKey ica = Registry.LocalMachine.CreateSubKey(@"Software\Policies\Obrotro\VirtualDesktopAgent\ICA"))
            {
                ica.SetValue("EncryptionLevel", "RC5-128");
                ica.SetValue("ClipboardRedirection", 0, RegistryValueKind.DWord);
            }
            var doc = new XmlDocument();
            // The controller's document uses the default namespace "Portica.xsd", sets
            // EncryptionLevel to Basic and has no Policy section.
            doc.LoadXml("<Config xmlns=\"Portica.xsd\"><Security><EncryptionLevel>Basic</EncryptionLevel></Security><Listener><Port>1494</Port></Listener></Config>");

            using (var helper = new ConfigurationSettingsHelper())
            {
                // The returned element may belong to a new document, so the namespace manager
                // below is built from merged.OwnerDocument.
                XmlElement merged = helper.ReadRegistrySettingsAndMerge(doc.DocumentElement);
                var ns = new XmlNamespaceManager(merged.OwnerDocument.NameTable);
                // XPath has no default namespace, so "Portica.xsd" needs a prefix here. The name
                // "pica" is only local to these queries.
                ns.AddNamespace("pica", "Portica.xsd");
                // The registry value RC5-128 replaces the controller's Basic.
                Assert.Equal("RC5-128", merged.SelectSingleNode("/pica:Config/pica:Security/pica:EncryptionLevel", ns).InnerText);
                // The port has no registry value, so the controller's 1494 is kept.
                Assert.Equal("1494", merged.SelectSingleNode("/pica:Config/pica:Listener/pica:Port", ns).InnerText);
                // The DWORD 0 becomes the text "false", in a Policy element the merge creates
                // because the input had none.
                Assert.Equal("false", merged.SelectSingleNode("/pica:Config/pica:Policy/pica:ClipboardRedirection", ns).InnerText);

                // A null input still yields a document rooted at Config.
                Assert.Equal("Config", helper.ReadRegistrySettingsAndMerge(null).LocalName);

                doc.LoadXml("<Settings/>");
                // A root element that is not Config in the expected namespace is reported as a WCF
                // fault whose detail reason is InvalidFormat.
                var fault = Assert.Throws<FaultException<ConfigurationError>>(() => helper.ReadRegistrySettingsAndMerge(doc.DocumentElement));
                Assert.Equal(ConfigurationError.ErrorReason.InvalidFormat, fault.Detail.Reason);
            }
        }

        [Fact]
        public void ASessionPublishesItsBrokeringPropertiesAndKnowsItsBrokeredUser()
        {
            string source = "Sessions " + Guid.NewGuid().ToString("N");
            using (var eventLog = new EventLogManager(source))
            {
                // The session writes its events under the BrokeredSessionState group, so that
                // group is added before the session is built.
                eventLog.AddEventGroup("BrokeredSessionState");
                var session = new WorkerSession("1:5000", DateTime.UtcNow, eventLog);
                // Until BrokeringData is set the session has no brokered user.
                Assert.Null(session.BrokeringUserSid);

                // Only these three pairs are given, and their order is the order the updates are
                // expected in.
                session.BrokeringData = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("UserSid", "S-1-5-21-1-2-3-1105"),
                    new KeyValuePair<string, string>("DeviceID", "device-7"),
                    new KeyValuePair<string, string>("PublishedEntity", "Desktop"),
                };
                var updates = new List<DataEntry>();
                // Appends one DataEntry per pair to the caller's list. The expected keys show that
                // UserSid and PublishedEntity get a "Brokering." segment while DeviceID does not.
                session.FillInBrokeringSessionProperties(updates);
                // Disposing twice must not throw and must not log a second time.
                session.Dispose();
                session.Dispose();

                // The user SID is taken from the "UserSid" pair, and it stays readable after
                // disposal.
                Assert.Equal("S-1-5-21-1-2-3-1105", session.BrokeringUserSid);
                Assert.Equal(new[]
                {
                    new DataEntry("Session.1:5000.Brokering.UserSid", "S-1-5-21-1-2-3-1105"),
                    new DataEntry("Session.1:5000.DeviceID", "device-7"),
                    new DataEntry("Session.1:5000.Brokering.PublishedEntity", "Desktop"),
                }, updates);
                // Exactly two entries are expected for this source, in this order, even though
                // Dispose ran twice.
                Assert.Equal(new long[] { 1226, 1227 }, EventLogThrottlingTests.EventIds(source).ToArray());
            }
        }
    }
}
