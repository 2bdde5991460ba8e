/*
 * Checks whether one cleanup task item is keeping the task-instance tables in check. The summary
 * SQL reads the item's thresholds from its latest version XML, counts its failed runs and compares
 * the current table sizes with the thresholds. It then returns a message with level 1 or 2, which
 * runTest casts to eAutoErrorLevel. detailsSQlQuery repeats the calculation and shows the raw
 * counts against each threshold. The constructor points the console link at the same item GUID the
 * queries filter on.
 */
using System;
using System.Windows.Forms;

namespace SMPDiag
{
    class cTestTaskCleanup : cAutoDiagnostic
    {
        const string SQlQuery =
            "\r\n" +
            "DECLARE @WorkingInstances FLOAT\r\n" +
            "DECLARE @InstancesSummary FLOAT\r\n" +
            "DECLARE @CleanUpFailures INT\r\n" +
            "DECLARE @ErrorLevel INT\r\n" +
            "\r\n" +
            "\r\nSELECT TOP 1\r\n" +
            "       @WorkingInstances = (\r\n" +
            "              ISNULL (CAST (ivd.State AS XML).value('(vItem/cleanupTask/maxWorkingTaskInstances) [1]','int'), '250000') --AS WorkingInstance\r\n" +
            "       ),\r\n" +
            "       @InstancesSummary = (\r\n" +
            "              ISNULL (CAST (ivd.State AS XML).value('(vItem/cleanupTask/InstancesSummaryThreshold) [1]','int'), '200000') --AS InstanceSummary\r\n" +
            "       )\r\n" +
            "       FROM ItemVersionData ivd\r\n" +
            "              JOIN ItemVersions iv on iv.VersionGuid = ivd.VersionGuid\r\n" +
            "       WHERE iv.ItemGuid = 'E8A1A9AC-E53B-49A0-8CFB-F562DB20BCCB'\r\n" +
            "       ORDER BY iv.Version desc\r\n" +
            "\r\nSET @CleanUpFailures =\r\n" +
            "       (\r\n" +
            "       SELECT COUNT(*)\r\n" +
            "              FROM ItemVersions iv\r\n" +
            "                     JOIN TaskInstances ti on ti.TaskVersionGuid = iv.VersionGuid\r\n" +
            "                     JOIN TaskInstanceStatus tis ON tis.TaskInstanceGuid = ti.TaskInstanceGuid\r\n" +
            "              WHERE iv.ItemGuid = 'E8A1A9AC-E53B-49A0-8CFB-F562DB20BCCB'\r\n" +
            "                     AND tis.InstanceStatus = 3 --3 = Failed\r\n" +
            "       )\r\n" +
            "\r\nSET @ErrorLevel =\r\n" +
            "       (\r\n" +
            "       SELECT\r\n" +
            "              CASE\r\n" +
            "                     WHEN\r\n" +
            "                     ((100*(CAST(COUNT(ti.TaskInstanceGuid)AS FLOAT)/@WorkingInstances)) >= 150)\r\n" +
            "                     OR\r\n" +
            "                     ((100*(CAST(COUNT(tirs.TaskInstanceGuid)AS FLOAT)/@InstancesSummary)) >= 150)\r\n" +
            "                     OR \r\n" +
            "                     (@CleanUpFailures >= 1)\r\n" +
            "                           THEN '1'\r\n" +
            "                     ELSE '2'\r\n" +
            "              END\r\n" +
            "       FROM TaskInstances ti\r\n" +
            "              FULL JOIN TaskInstanceResultSummaries tirs ON tirs.TaskInstanceGuid = ti.TaskInstanceGuid\r\n" +
            "       )\r\n" +
            "\r\nSELECT\r\n" +
            "       'Summary'=\r\n" +
            "              CASE\r\n" +
            "                     WHEN @ErrorLevel = 2\r\n" +
            "                           THEN 'Cleanup Task Data executions are successful'\r\n" +
            "                     WHEN @ErrorLevel = 1 OR @ErrorLevel = 0\r\n" +
            "                           THEN 'Cleanup Task Data executions have failures'\r\n" +
            "                     ELSE 'Could not verify Cleanup Task Data executions'\r\n" +
            "              END\r\n" +
            "       ,'ErrorLevel'=\r\n" +
            "              @ErrorLevel";

        /// <summary>
        /// Recomputes the same variables and then reports "count/threshold" text for both tables
        /// plus the failure count, for example "300000/250000". The FULL JOIN keeps instances
        /// without a summary and summaries without an instance, so each COUNT sees its own table's
        /// GUIDs and skips the NULL side.
        /// </summary>
        const string detailsSQlQuery =
            "DECLARE @WorkingInstances FLOAT\r\n" +
            "DECLARE @InstancesSummary FLOAT\r\n" +
            "DECLARE @CleanUpFailures INT\r\n" +
            "DECLARE @ErrorLevel INT\r\n" +
            "\r\n" +
            "\r\nSELECT TOP 1\r\n" +
            "       @WorkingInstances = (\r\n" +
            "              ISNULL (CAST (ivd.State AS XML).value('(vItem/cleanupTask/maxWorkingTaskInstances) [1]','int'), '250000') --AS WorkingInstance\r\n" +
            "       ),\r\n" +
            "       @InstancesSummary = (\r\n" +
            "              ISNULL (CAST (ivd.State AS XML).value('(vItem/cleanupTask/InstancesSummaryThreshold) [1]','int'), '200000') --AS InstanceSummary\r\n" +
            "       )\r\n" +
            "       FROM ItemVersionData ivd\r\n" +
            "              JOIN ItemVersions iv on iv.VersionGuid = ivd.VersionGuid\r\n" +
            "       WHERE iv.ItemGuid = 'E8A1A9AC-E53B-49A0-8CFB-F562DB20BCCB'\r\n" +
            "       ORDER BY iv.Version desc\r\n" +
            "\r\nSET @CleanUpFailures =\r\n" +
            "       (\r\n" +
            "       SELECT COUNT(*)\r\n" +
            "              FROM ItemVersions iv\r\n" +
            "                     JOIN TaskInstances ti on ti.TaskVersionGuid = iv.VersionGuid\r\n" +
            "                     JOIN TaskInstanceStatus tis ON tis.TaskInstanceGuid = ti.TaskInstanceGuid\r\n" +
            "              WHERE iv.ItemGuid = 'E8A1A9AC-E53B-49A0-8CFB-F562DB20BCCB'\r\n" +
            "                     AND tis.InstanceStatus = 3 --3 = Failed\r\n" +
            "       )\r\n" +
            "\r\nSET @ErrorLevel =\r\n" +
            "       (\r\n" +
            "       SELECT\r\n" +
            "              CASE\r\n" +
            "                     WHEN\r\n" +
            "                     ((100*(CAST(COUNT(ti.TaskInstanceGuid)AS FLOAT)/@WorkingInstances)) >= 150)\r\n" +
            "                     OR\r\n" +
            "                     ((100*(CAST(COUNT(tirs.TaskInstanceGuid)AS FLOAT)/@InstancesSummary)) >= 150)\r\n" +
            "                     OR \r\n" +
            "                     (@CleanUpFailures >= 1)\r\n" +
            "                           THEN '1'\r\n" +
            "                     ELSE '2'\r\n" +
            "              END\r\n" +
            "       FROM TaskInstances ti\r\n" +
            "              FULL JOIN TaskInstanceResultSummaries tirs ON tirs.TaskInstanceGuid = ti.TaskInstanceGuid\r\n" +
            "       )\r\n" +
            "\r\nSELECT\r\n" +
            "'Task Instances Threshold'=\r\n" +
            "              CAST(COUNT(ti.TaskInstanceGuid)AS NVARCHAR(8)) + '/' + CAST(@WorkingInstances AS NVARCHAR(8))\r\n" +
            "       ,'Task Summaries Threshold'=\r\n" +
            "              CAST(COUNT(tirs.TaskInstanceGuid)AS NVARCHAR(8)) + '/' + CAST(@InstancesSummary AS NVARCHAR(8))\r\n" +
            "       ,'Task Cleanup task Failures'=\r\n" +
            "              @CleanUpFailures\r\n" +
            "       FROM TaskInstances ti\r\n" +
            "              FULL JOIN TaskInstanceResultSummaries tirs ON tirs.TaskInstanceGuid = ti.TaskInstanceGuid";

        /// <summary>
        /// Besides the queries and the TASK category, passes the same item GUID the queries filter
        /// on to setConsoleLinkItemGuid.
        /// </summary>
        public cTestTaskCleanup()
        {
            setKB("HOWTO21651");
            setAdditionalTestInfo("The 'Cleanup Task data' task deletes old records in TaskInstances and related Task instance tables on a schedule or upon reaching a set threshold. This test checks the functionality/success of the cleanup. Consistent failure of this task may result in these tables growing very large.");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            setConsoleLinkItemGuid(new Guid("E8A1A9AC-E53B-49A0-8CFB-F562DB20BCCB"));
            category = eTestCategory.TASK;
        }

        internal override cAutoDiagnostic runTest()
        {
            try
            {
                openSQLConnection();
                command.CommandText = SQlQuery;
                reader = command.ExecuteReader();

                // The final SELECT has no FROM, so it yields one row. Its level is 1 or 2, because
                // the SET query aggregates without GROUP BY and its CASE has two outcomes; level 2
                // comes with "Cleanup Task Data executions are successful". The lookups
                // 'errorLevel' and 'summary' reach the aliases 'ErrorLevel' and 'Summary' only
                // through name matching that ignores case.
                while (reader.Read())
                {
                    //Record the first record's error level and string if there are multiple 'servers' in the environment.
                    errorLevel = (eAutoErrorLevel)int.Parse(reader["errorLevel"].ToString());
                    testResults = reader["summary"].ToString();
                    break;
                }
                cleanUpSQLConnection();
            }
            catch (Exception e)
            {
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = string.Format("Unable to complete this test: \"{0}\" {1}", this.ToString(), e.Message);
            }

            return this;
        }
    }
}
