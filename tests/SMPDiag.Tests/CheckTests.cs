using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using SqlServerStandIn;
using Xunit;

namespace SMPDiag.Tests
{
    // One case per SQL check that createTests registers: the rows that its summary SQL would return,
    // and the level and text that its runTest computes from them.
    public class CheckTests : IClassFixture<CheckTests.StandInAnsweringEveryCheck>
    {
        /// <summary>
        /// Each row holds four values: the check type; the rows in the data-file format, with
        /// tab-separated column names on the first line and one line of values per row; the
        /// expected level name, or "graded"; and a substring of the expected result. For example,
        /// "Count\n4" answers with one column Count that holds 4. Rows must not contain a blank
        /// line, because a blank line ends a block in the data file.
        /// </summary>
        public static readonly object[][] Cases =
        {
            new object[] { typeof(cTestAgentCount), "Agents\tRequirements\tVMs\n25000\tA child SMP should never manage more than 20,000 nodes\t0", "eTestException", "Unable to complete this test" }, // WMI: not under Mono
            new object[] { typeof(cTestAgentPolcyInterval), "Count\n4", "Verify", "Agent policy interval out of recommendations: 4" },
            new object[] { typeof(cTestItemTableSize), "MB\n2500", "Action", "Item table size: 2,500 MB" },
            new object[] { typeof(cTestMismatchedPXEIP), "Server Name\tPXE Server IP Address\tLast Reported IP address\nSITE01\t10.0.0.5\t10.0.0.6\nSITE02\t10.0.1.5\t10.0.1.9", "Action", "Mismatched PXE IP Addresses: 2" },
            new object[] { typeof(cTestIntentToMerge), "ROUTINE_DEFINITION\nCREATE PROCEDURE spMapMergedResourceWithIntentToMerge AS WHILE 1=1 BEGIN SELECT 1 END", "Action", "An old version of the stored proceedure" },
            new object[] { typeof(cTestVMDuplicate), "Data\n2", "Verify", "Duplicate computers/virtuals detected: 2" },
            new object[] { typeof(cTestVMDuplicateResourceKey), "Count\n3", "Verify", "Duplicate computers/virtuals detected from ResourceKey: 3" },
            new object[] { typeof(cTestVMAsRealComputer), "Count\n3", "Verify", "Virtual machines recorded as physical computers: 3" },
            new object[] { typeof(cTestDuplicateSiteServices), "Count\n2", "Action", "Site servers with duplicate site services: 2" },
            new object[] { typeof(cTestAgentBlacklist), "Count\n12", "Information", "AgentBlacklist entries: 12" },
            new object[] { typeof(cTestItemVersionCount), "Count\n1500", "Action", "Highest item version count: 1,500" },
            new object[] { typeof(cTestAgentConnection), "Count\n9", "Verify", "Managed agents with no configuration request in 30 days: 9" },
            new object[] { typeof(cTestEventQueueSize), "NSE Count\tDays Backlog\tQueue Size\n12000\t2\t500", "Action", "Events in Queue: 12,000.  Days backlogged: 2.  Queue size: 500." },
            new object[] { typeof(cTestEventQueueAge), "Count\n5", "Action", "NSEs older than a week: 5" },
            new object[] { typeof(cTestEventQueueProcessing), "Count\n75", "Verify", "Active NSE threads approaching threasholds: 75" },
            new object[] { typeof(cTestForwardServerIds), "summary\terrorlevel\nForward Server Id missmatches: 3\t1", "Verify", "Forward Server Id missmatches: 3" },
            new object[] { typeof(cTestLicenceUsage), "Count\n2", "Verify", "Solutions using 100% licenses: 2" },
            new object[] { typeof(cTestOldClientsUsingLicenses), "Computer Count\n7", "Verify", "Inactive agents using licenses: 7" },
            new object[] { typeof(cTestSharedGUID), "Count\n2", "Verify", "Shared GUIDS found: 2" },
            new object[] { typeof(cTestConstrained), "Count\n1", "Action", "Sites without an unconstratined site server: 1" },
            new object[] { typeof(cTestHashCodeMissmatches), "Count\n4", "Action", "Out of date inventory hash codes found." },
            new object[] { typeof(cTestEnhancedView), "Policy Name\tEnhanced view\nTargeted Agent Settings\t1000", "Verify", "Enhanced Views displays too many results: 1,000. (Recommended <=200)" },
            new object[] { typeof(cTestPackageServer), "Count\n2", "Action", "Number of package servers with less than 95% package availablity: 2" },
            new object[] { typeof(cTestNonDefaultOG), "Count\n3", "Verify", ": 3" },
            new object[] { typeof(cTestPurgineMaintenance), "Enabled\nDisabled", "Information", "Purging maintenance:  Disabled" },
            new object[] { typeof(cTestAgentsWithTwoPolicies), "Count\n2", "Action", "Agents with more than one 'Targeted Agent Settings': 2" },
            new object[] { typeof(cTestSQLPing), "name\nSMPSQL01", "graded", "SQL Server \"SMPSQL01\" round trip: " },
            new object[] { typeof(cTestParallelismMaxDegree), "config_value\trun_value\n1\t1", "Action", "SQL's 'Max Degree of Parallelism' is set to: 1" },
            new object[] { typeof(cTestParallelismThreashold), "config_value\trun_value\n5\t5", "Verify", "SQL's 'Cost Threshold for Parallelism' setting is: 5" },
            new object[] { typeof(cTestCXPacket), "Percent\n60", "Action", "CXPacket wait times: 60%" },
            new object[] { typeof(cTestOptimizeForAdHocWorkloads), "config_value\trun_value\n0\t0", "Verify", "SQL's 'Optimize for Ad hoc Workloads' is disabled (recommended enabled)" },
            new object[] { typeof(cTestArthmeticAbort), "is_arithabort_on\nFalse", "Action", "'Arithmetic Abort' DISABLED (Recommended enabled)" },
            new object[] { typeof(cTestAutoShrink), "is_auto_shrink_on\nTrue", "Verify", "'Auto Shrink' ENABLED (Recommended disabled)" },
            new object[] { typeof(cTestBlocking), "Summary\nNumber of waiting spids: 3 , Longest Wait (sec): 40", "Verify", "Number of waiting spids: 3 , Longest Wait (sec): 40" },
            new object[] { typeof(cTestRecoveryModel), "Recovery Model\nFULL", "Information", "'Recovery Model' = FULL" },
            new object[] { typeof(cTestMaintenancePlanStatus), "Summary\terrorlevel\nMaintenance plan failures: 2\t0", "Action", "Maintenance plan failures: 2" },
            new object[] { typeof(cTestPotentialIndex), "Count\n3", "Action", "Tables found with high cost to user." },
            new object[] { typeof(cTestCollation), "name\tDatabase Collation\tServer Collation\nSymantec_CMDB\tLatin1_General_CI_AS\tSQL_Latin1_General_CP1_CI_AS", "Action", "Collation mismatch: server=[SQL_Latin1_General_CP1_CI_AS] vs db=[Latin1_General_CI_AS]" },
            new object[] { typeof(cTestScheduledTaskDurations), "Summary\terrorlevel\nSchedules are running too close together.\t0", "Action", "Schedules are running too close together." },
            new object[] { typeof(cTestTaskInactiveAgents), "summary\terrorlevel\nTask agents inactive over 7 days: 12.50% (25)\t1", "Verify", "Task agents inactive over 7 days: 12.50% (25)" },
            new object[] { typeof(cTestTaskAgentBalance), "Summary\terrorlevel\nTask Servers with unbalanced load : 2\t1", "Verify", "Task Servers with unbalanced load : 2" },
            new object[] { typeof(cTestTaskAgentVersion), "Count\n3", "Verify", "Out of date client task agents: 3" },
            new object[] { typeof(cTestTaskServerVersion), "Count\n1", "Verify", "Out of date task servers: 1" },
            new object[] { typeof(cTestTaskCleanup), "Summary\terrorlevel\nTask instances over the cleanup threshold: 250000\t1", "Verify", "Task instances over the cleanup threshold: 250000" },
            new object[] { typeof(cTestUpdateTaskAssignment), "Summary\terrorlevel\nUpdate Task Assignments running too often\t1", "Verify", "Update Task Assignments running too often" },
            new object[] { typeof(cTestTaskUpdateSummary), "Summary\terrorlevel\nResource update summary failures: 12\t0", "Action", "Resource update summary failures: 12" },
            new object[] { typeof(cTestPatchLicenseData), "Summary\terrorlevel\nPatch License Status: Expired\t0", "Action", "Patch License Status: Expired" },
            new object[] { typeof(cTestPatchAgentsOutOfVersion), "Count\n4", "Verify", "Out of date Software Update plug-ins: 4" },
            new object[] { typeof(cTestPatchAssesmentScanPackage), "Summary\terrorlevel\nAssessment scan package: Not Ready\t1", "Verify", "Assessment scan package: Not Ready" },
            new object[] { typeof(cTestPatchFilterTargetMembership), "Summary\terrorlevel\nPatch Targets\\Filters with 0 Membership: 2\t1", "Verify", "Patch Targets\\Filters with 0 Membership: 2" },
            new object[] { typeof(cTestPatchAveragePatchesPerPolicy), "summary\tAverage\nTotal Policies: 3, Total Advertisements: 180, Average Per Policy:60\t60", "Verify", "Total Policies: 3, Total Advertisements: 180, Average Per Policy:60" },
            new object[] { typeof(cTestPatchAveragePatches2), "Count\n3", "Verify", "Number of policies with 50+ patches: 3" },
            new object[] { typeof(cTestPatchmultipleDSUAPs), "Count\n2", "Verify", "Computers in multiple DSUAPs: 2" },
            new object[] { typeof(cTestPatchSoftwareUpdateAdvertisements), "Count\n6", "Verify", "Disabled Software Update Advertisements: 6" },
            new object[] { typeof(cTestPatchSUAPoliciesNotDefault), "Summary\tCount\nPolicies with settings defined outside of the default: 2\t2", "Action", "Policies with settings defined outside of the default: 2" },
            new object[] { typeof(cTestPatchDowloadPackageTasks), "Summary\terrorlevel\nRunning or failed 'Download Software Update Package' Tasks: 3\t1", "Verify", "Running or failed 'Download Software Update Package' Tasks: 3" },
            new object[] { typeof(cTestPatchDistributeUpdatesTasks), "Summary\terrorlevel\nCurrently Running 'Distribute Software Updates' Tasks: 7\t1", "Verify", "Currently Running 'Distribute Software Updates' Tasks: 7" },
            new object[] { typeof(cTestPatchBulletinDataIntegrity), "Summary\terrorlevel\nBulletin Data Integrity issues: 4\t0", "Action", "Bulletin Data Integrity issues: 4" },
            new object[] { typeof(cTestPatchVendorGuidMissmatch), "Summary\terrorlevel\nMissing or Missmatched vendors: 1\t1", "Verify", "Missing or Missmatched vendors: 1" },
            new object[] { typeof(cTestPatchSoftwareUpdateDataIntegrity), "Summary\terrorlevel\nSoftware Update Data Integrity issues: 2\t0", "Action", "Software Update Data Integrity issues: 2" },
            new object[] { typeof(cTestPatchPoliciesMissingUpdates), "Summary\terrorlevel\nPolicies missing available software updates: 3\t1", "Verify", "Policies missing available software updates: 3" },
            new object[] { typeof(cTestDSAgentVersions), "summary\terrorLevel\nOut of date Deployment Plug-ins: 5\t1", "Verify", "Out of date Deployment Plug-ins: 5" },
            new object[] { typeof(cTestDSServerVersions), "summary\terrorLevel\nOut of date Deployment Site Servers: 1\t1", "Verify", "Out of date Deployment Site Servers: 1" },
            new object[] { typeof(cTestTaskRunningServer), "Summary\terrorlevel\nCurrently running Server tasks: 40\t0", "Action", "Currently running Server tasks: 40" },
            new object[] { typeof(cTestSQLTraceEnabled), "id\tstatus\tpath\n2\t1\tD:\\Traces\\smp.trc", "Verify", "SQL level trace logging Enabled." },
            new object[] { typeof(cTestSubnetCount), "Summary\terrorlevel\nSubnet resources vs Agent reported subnets: 10 - 25\t1", "Verify", "Subnet resources vs Agent reported subnets: 10 - 25" },
            new object[] { typeof(cTestLastDBBackup), "Summary\terrorlevel\nLast DB Backup Failed on Dec  1 2026  2:00AM\t0", "Action", "Last DB Backup Failed on Dec  1 2026  2:00AM" },
            new object[] { typeof(cTestTableSize), "Summary\terrorlevel\nTable size concerns: 2\t1", "Verify", "Table size concerns: 2" },
            new object[] { typeof(cTestDailySoftwareInventory), "Summary\terrorlevel\nSoftware Inventories being run daily: 1\t1", "Verify", "Software Inventories being run daily: 1" },
            new object[] { typeof(cTestPatchPMImportStatus), "Summary\terrorlevel\nCurrently Running, Failed or long running 'PMImport' Tasks: 2\t0", "Action", "Currently Running, Failed or long running 'PMImport' Tasks: 2" },
            new object[] { typeof(cTestTaskRunningClient), "Summary\terrorlevel\nCurrently running Client tasks: 120\t1", "Verify", "Currently running Client tasks: 120" },
            new object[] { typeof(cTestPatchReplicationPMIOverlap), "Summary\terrorlevel\nPMImport Overlapping Replication: Yes\t1", "Verify", "PMImport Overlapping Replication: Yes" },
            new object[] { typeof(cTestDSOSType), "summary\terrorLevel\nImages with unknown OS Type: 2\t1", "Verify", "Images with unknown OS Type: 2" },
            new object[] { typeof(cTestAssetvContractResource), "Summary\terrorlevel\nIs the vContractResource view optimized: No\t0", "Action", "Is the vContractResource view optimized: No" },
            new object[] { typeof(cTestADandNDActive), "Summary\terrorlevel\nMultiple Discovery methods used: 2\t1", "Verify", "Multiple Discovery methods used: 2" },
            new object[] { typeof(cTestKnownAs), "summary\terrorlevel\nGeneric KnownAs merge keys found\t1", "Verify", "Generic KnownAs merge keys found" },
            new object[] { typeof(cTestAgentBlacklistActive), "Summary\terrorlevel\nActive Blacklisted computers: 12\t0", "Action", "Active Blacklisted computers: 12" },
        };

        // The stand-in answers each check's own summary SQL with the rows of its case.
        public class StandInAnsweringEveryCheck : IDisposable
        {
            /// <summary>
            /// xUnit creates one fixture for the whole class, so every case queries this one
            /// server.
            /// </summary>
            private readonly TdsServer server;

            /// <summary>
            /// DataFile.Find returns the first block whose when text occurs anywhere in the
            /// statement. If one check's SQL were contained in a longer check's SQL, putting the
            /// shorter block first would let it answer the longer statement, so the blocks are
            /// sorted longest first. Whitespace is collapsed here in the same way DataFile
            /// normalizes its when text, so multi-line SQL with tabs still matches.
            /// </summary>
            public StandInAnsweringEveryCheck()
            {
                // a longer statement first, so that a shorter one found inside it does not answer it
                IEnumerable<string> blocks = Cases
                    .Select(c => new { sql = ((cAutoDiagnostic)Activator.CreateInstance((Type)c[0])).GetSQL(), rows = (string)c[1] })
                    .OrderByDescending(c => c.sql.Length)
                    .Select(c => "when " + Regex.Replace(c.sql, @"\s+", " ").Trim() + "\n" + c.rows);
                // Joins the blocks with blank lines, which are the data file's block separator,
                // and keeps the server that Helpers.StartStandIn returns so that Dispose can stop
                // it.
                server = Helpers.StartStandIn(string.Join("\n\n", blocks) + "\n");
            }

            public void Dispose()
            {
                // Runs once, after every case in the class has finished.
                server.Stop();
            }
        }

        /// <summary>
        /// Runs once per row of Cases, with the four values passed in order.
        /// </summary>
        [Theory]
        [MemberData(nameof(Cases))]
        public void CheckComputesItsVerdictFromTheRowsOfItsSQL(Type check, string rows, string level, string result)
        {
            // Sets the invariant culture on the thread that runs the check, so that grouped
            // numbers such as "2,500" and parsed values match the expected text on any machine.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            cAutoDiagnostic test = (cAutoDiagnostic)Activator.CreateInstance(check);
            // Empty SQL would give a block with empty when text. IndexOf finds an empty string at
            // 0, so Find would match that block against any statement.
            Assert.NotEqual(string.Empty, test.GetSQL());

            test.runTest();
            test.cleanUpSQLConnection();

            // The result is checked as a substring, so text the check adds around it, such as the
            // time measured after "round trip: ", does not matter.
            Assert.Contains(result, test.getTestResults());
            // A graded check may end at Action, Verify or Information, but not at eTestException.
            // Any other case compares the enum name itself, for example "Verify".
            if (level == "graded") // graded by a time that it measures
                Assert.Contains(test.getErrorLevel(), new[] { eAutoErrorLevel.Action, eAutoErrorLevel.Verify, eAutoErrorLevel.Information });
            else
                Assert.Equal(level, test.getErrorLevel().ToString());
        }
    }
}
