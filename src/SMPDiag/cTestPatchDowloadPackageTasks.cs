/*
 * Lets SQL Server compute both the result text and the error level for the download tasks. runTest
 * reads the two columns of the first row, casts the error level number straight to eAutoErrorLevel
 * and stores the text unchanged. Any exception instead gives an eTestException result with its
 * message. This class sets no additional test information.
 */
using System;

namespace SMPDiag
{
    /// <summary>
    /// The "Download Software Update Package" task downloads the update
    /// packages of a Software Update policy to the Notification Server.
    /// 
    /// This test is checking how many of these tasks, started in the last
    /// 7 days, are still running or have failed.
    /// </summary>
    class cTestPatchDowloadPackageTasks : cAutoDiagnostic
    {
        /// <summary>
        /// Example: 7 matching tasks give level 0, 3 give 1, and none give 2, with the count
        /// appended to the text. A COUNT with no GROUP BY always returns one row, even when no task
        /// matches.
        /// </summary>
        private const string SQlQuery =
@"
      select 'Running or failed ''Download Software Update Package'' Tasks: ' + CAST (COUNT (ti.TaskInstanceGuid) AS NVARCHAR (20)) AS 'Summary', 
      case 
            when COUNT (ti.TaskInstanceGuid) > 5 then 0
            when COUNT (ti.TaskInstanceGuid) > 0 then 1
            else 2
      end
      as 'errorlevel'
      from Evt_Task_Instances ti
      where ti.TaskName like 'Download Software Update Package%'
            and ti.StartTime > GETDATE () - 7
            and (ti.EndTime is null or ti.InstanceStatus = 3)";

        /// <summary>
        /// Uses the same filter as the count, newest first; a status outside 1 to 4 shows as NULL
        /// because the CASE has no ELSE.
        /// </summary>
        private const string detailsSQlQuery =
@"select 
             ti.TaskName as 'Task Name'
            ,cast (ti.StartTime as nvarchar(111)) as 'Start Time'
            ,[Status] = 
                  case 
                        When ti.InstanceStatus = 1 then 'Running'
                        when ti.InstanceStatus = 2 then 'Completed'
                        when ti.InstanceStatus = 3 then 'Failed'
                        when ti.InstanceStatus = 4 then 'Stop Requested'
                  End
      from Evt_Task_Instances ti
      where ti.TaskName like 'Download Software Update Package%'
            and ti.StartTime > GETDATE () - 7
            and (ti.EndTime is null or ti.InstanceStatus = 3)
      order by ti.StartTime desc";

        public cTestPatchDowloadPackageTasks()
        {
            setKB("");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.PATCH;
        }

        internal override cAutoDiagnostic runTest()
        {
            try
            {
                openSQLConnection();
                command.CommandText = SQlQuery;
                reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // When no exact match exists, column names are looked up case-insensitively,
                    // so "errorLevel" and "summary" find 'errorlevel' and 'Summary'.
                    errorLevel = (eAutoErrorLevel)int.Parse(reader["errorLevel"].ToString());
                    testResults = reader["summary"].ToString();
                    break;
                }
                cleanUpSQLConnection();
            }
            catch (Exception e)
            {
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = String.Format("Unable to complete this test: \"{0}\" {1}", this.ToString(), e.Message);
            }
            return this;
        }
    }
}
