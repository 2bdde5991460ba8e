/*
 * Each local check is built, run straight through runTest and judged by its error level and result
 * text. Before each run the test writes the registry values, log files or config file that the
 * check reads. The registry keys, the temporary log folder and the config file outlive a test, so
 * tests reset or delete what they change where later runs depend on it. The assembly-wide setting
 * in Helpers keeps tests from running at the same time over this shared state.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace SMPDiag.Tests
{
    // The checks that read this server's registry, logs and files. The registry is Mono's, kept
    // under the folder that MONO_REGISTRY_PATH names (SMPDiag.Tests.runsettings).
    public class LocalCheckTests
    {
        static cAutoDiagnostic Run(cAutoDiagnostic test)
        {
            // The invariant culture fixes how checks format numbers: the cache size 5000 comes out
            // as "5,000", which the core settings expectation must match exactly.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            return test.runTest();
        }

        [Fact]
        public void PointfixesLooksForTheLatestRollup()
        {
            // With this key present the check reports Information; the same run after the key is
            // deleted must report Verify.
            const string rollup = @"SOFTWARE\altiris\pointfixes\SMP 7.1 SP2 MP1 v4";
            Registry.LocalMachine.CreateSubKey(rollup).Close();
            Assert.Equal(eAutoErrorLevel.Information, Run(new cTestPointfixes()).getErrorLevel());

            // Deleting the whole tree also leaves the registry without the key for any later run.
            Registry.LocalMachine.DeleteSubKeyTree(rollup);
            cAutoDiagnostic missing = Run(new cTestPointfixes());
            Assert.Equal(eAutoErrorLevel.Verify, missing.getErrorLevel());
            Assert.StartsWith("New rollup available", missing.getTestResults());
        }

        [Fact]
        public void RegistrySettingsReportsBlockedOrPausedNotificationServer()
        {
            // the key named as the check names it: Mono keeps one cache of values for each way of writing a key
            using (RegistryKey ns = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\altiris\eXpress\Notification Server\"))
            {
                // Two flags are written as the text False and three as the integer 0, and the
                // blocked case below switches one of each kind, so both ways of storing a value
                // are exercised.
                ns.SetValue("BlockClientMessages", "False");
                ns.SetValue("FlushAgentEvents", "False");
                ns.SetValue("PauseActivities", 0);
                ns.SetValue("PauseNSMessaging", 0);
                ns.SetValue("PauseTaskManagers", 0);
                Assert.Equal(eAutoErrorLevel.Information, Run(new cTestRegistrySettings()).getErrorLevel());

                ns.SetValue("BlockClientMessages", "True");
                ns.SetValue("PauseTaskManagers", 1);
                cAutoDiagnostic blocked = Run(new cTestRegistrySettings());
                Assert.Equal(eAutoErrorLevel.Action, blocked.getErrorLevel());
                // Only the two switched settings appear, in this order, and the whole text,
                // trailing spaces included, must match.
                Assert.Equal("BlockClientMessages enabled.  PauseTaskManagers enabled.   ", blocked.getTestResults());
                // Setting both back leaves the shared key unblocked for later runs of the check.
                ns.SetValue("BlockClientMessages", "False");
                ns.SetValue("PauseTaskManagers", 0);
            }
        }

        [Fact]
        public void TraceEnabledReadsTheTraceBitOfTheLogSeverity()
        {
            using (RegistryKey log = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\altiris\eXpress\Event Logging\LogFile"))
            {
                // Severity 13 (8 | 4 | 1) holds the 8 bit and gives Verify; 5 (4 | 1) lacks it and
                // gives Information.
                log.SetValue("Severity", 8 | 4 | 1);
                Assert.Equal(eAutoErrorLevel.Verify, Run(new cTestTraceEnabled()).getErrorLevel());
                log.SetValue("Severity", 4 | 1);
                Assert.Equal(eAutoErrorLevel.Information, Run(new cTestTraceEnabled()).getErrorLevel());
            }
        }

        [Fact]
        public void LogsAreSearchedInTheFolderThatTheRegistryNames()
        {
            string logs = Path.Combine(Path.GetTempPath(), "SMPDiag.Tests.logs");
            Directory.CreateDirectory(logs);
            // Only a.log holds the first search text, so finding it shows that the folder came
            // from the registry value below.
            File.WriteAllText(Path.Combine(logs, "a.log"), "<event>Altiris.NS.EventRouter+ServerBusyException: Queue was full.</event>");
            File.WriteAllText(Path.Combine(logs, "b.log"), "Description: Subnet in multiple sites"); // not an a*.log
            using (RegistryKey log = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\altiris\eXpress\Event Logging\LogFile"))
            {
                // FilePath sits in the same key as the Severity value of the trace test, and the
                // key is left in place afterwards.
                log.SetValue("FilePath", logs);
            }

            cAutoDiagnostic found = Run(new cTestLogs("Altiris.NS.EventRouter+ServerBusyException: Queue was full.", "TECH184437", eTestCategory.SMP, string.Empty));
            Assert.Equal(eAutoErrorLevel.Verify, found.getErrorLevel());
            Assert.StartsWith("Found log file text matching KB \"TECH184437\"", found.getTestResults());

            // b.log does hold this text, yet Information is expected, so the run shows that files
            // outside the a*.log pattern are not searched.
            cAutoDiagnostic absent = Run(new cTestLogs("Description: Subnet in multiple sites", "HOWTO26031", eTestCategory.SMP, string.Empty));
            Assert.Equal(eAutoErrorLevel.Information, absent.getErrorLevel());
            Assert.Equal("Log files searched for KB \"HOWTO26031\" symptoms.  None found.", absent.getTestResults());
        }

        [Fact]
        public void CoreSettingsReportsCachesUnderTheRecommendation()
        {
            // on Linux the check's Windows path is a file name in the working folder
            string file = @"C:\ProgramData\Symantec\SMP\Settings\CoreSettings.config";
            // ItemCacheSize 5000 is under the 10,000 recommendation and is the only setting
            // reported; SecurityCacheSize 100000 adds nothing to the text.
            File.WriteAllText(file, "<configuration><customSettings><customSetting key=\"EnableNSEventLog\" value=\"true\" /><customSetting key=\"ItemCacheSize\" value=\"5000\" /><customSetting key=\"SecurityCacheSize\" value=\"100000\" /></customSettings></configuration>");
            cAutoDiagnostic small = Run(new cTestCoreSettings());
            Assert.Equal(eAutoErrorLevel.Verify, small.getErrorLevel());
            Assert.Equal("ItemCacheSize = 5,000 (recommend >= 10,000); ", small.getTestResults());

            // A single setting at 20000 gives no report, so the check ends with its plain scanned
            // message.
            File.WriteAllText(file, "<configuration><customSettings><customSetting key=\"ItemCacheSize\" value=\"20000\" /></customSettings></configuration>");
            cAutoDiagnostic scanned = Run(new cTestCoreSettings());
            Assert.Equal(eAutoErrorLevel.Information, scanned.getErrorLevel());
            Assert.Equal("Coresettings.config scanned.", scanned.getTestResults());
            // The file sits in the working folder and is removed so later runs start without it.
            File.Delete(file);
        }
    }
}
