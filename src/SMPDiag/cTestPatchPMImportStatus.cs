/*
 * Checks the last seven days of runs of one task item for instances that have no EndTime, ran
 * longer than 480 minutes (8 hours), or ended with InstanceStatus 3, and turns their count into a
 * severity. The summary query works out both the message and the level in SQL. runTest only copies
 * them onto errorLevel and testResults. The details query uses the same filter but lists each
 * instance, and here it is only handed to the base class.
 */
using System;
using System.Data.SqlClient;
using System.Linq;

namespace SMPDiag
{
    class cTestPatchPMImportStatus : cAutoDiagnostic
    {
        public cTestPatchPMImportStatus()
        {
            setKB("");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            // This is the same item GUID the queries filter on, so the console link opens the task
            // being checked.
            setConsoleLinkItemGuid(new Guid("c27dbb50-6ddf-4125-87c1-d8f5b588491d"));
            category = eTestCategory.PATCH;
            setAdditionalTestInfo(@"The PMImport data is an integral part of Patch Management solution.  Ensuring that it comes down in a timely manner successfully is very important.  

This test is looking at the last 7 days:
- Where there is no end time, indicating it is still running.
- The PMImport schedule is not running for more than 8 hours
- There were no Failures during the 7 day period");
        }

        /// <summary>
        /// COUNT without GROUP BY returns one row even when nothing matches. With 0 matches
        /// errorlevel is 2, with 1 it is 1, and with 2 or more it is 0. For example, three failed
        /// runs give 'Currently Running, Failed or long running 'PMImport' Tasks: 3' at level 0.
        /// </summary>
        const string SQlQuery =
" select 'Currently Running, Failed or long running ''PMImport'' Tasks: ' + CAST (COUNT (a.TaskInstanceGuid) AS NVARCHAR (20)) AS 'Summary', \r\n      case \r\n            when COUNT (a.TaskInstanceGuid) = 1 then 1\r\n            when COUNT (a.TaskInstanceGuid) > 1 then 0\r\n            else 2\r\n      end\r\n      as 'errorlevel'\r\nfrom \r\n\t(     \r\n      select ti.TaskInstanceGuid\r\n      from Item i\r\n            join ItemVersions iv on iv.ItemGuid = i.Guid\r\n            join Evt_Task_Instances ti on ti.TaskVersionGuid = iv.VersionGuid\r\n      where i.Guid = 'c27dbb50-6ddf-4125-87c1-d8f5b588491d'\r\n\t\t\tand ti.StartTime > GETDATE () - 7\r\n            and (ti.EndTime is null \r\n\t\t\t\t or DATEDIFF (MINUTE, ti.StartTime, ti.EndTime) > 480\r\n\t\t\t\t or ti.InstanceStatus = 3)\r\n\t) a";

        const string detailsSQlQuery =
" select \r\n             a.TaskName as 'Task Name'\r\n            ,cast (a.StartTime as nvarchar(111)) as 'Start Time'\r\n            ,[Status] = \r\n                  case \r\n                        When a.InstanceStatus = 1 then 'Running'\r\n                        when a.InstanceStatus = 2 then 'Completed'\r\n                        when a.InstanceStatus = 3 then 'Failed'\r\n                        when a.InstanceStatus = 4 then 'Stop Requested'\r\n                  End\r\n            ,[Runtime in Minutes] = DATEDIFF (MINUTE, a.StartTime, a.EndTime)\r\n            ,a.Value as 'Result'\r\nfrom \r\n\t(     \r\n      select i.Name as TaskName, ti.TaskInstanceGuid, ti.StartTime, ti.InstanceStatus, ti.EndTime, \r\n\t\t\t isnull (replace (replace (cast (topv.Value as varchar (max)), '<string>', ''), '</string>', ''), '') as 'Value'\r\n      from Item i\r\n            join ItemVersions iv on iv.ItemGuid = i.Guid\r\n            join Evt_Task_Instances ti on ti.TaskVersionGuid = iv.VersionGuid\r\n            left join TaskOutputPropertyValue topv on topv.TaskInstanceGuid = ti.TaskInstanceGuid \r\n\t\t\t\tand topv.Name = '@Exception'\r\n      where i.Guid = 'c27dbb50-6ddf-4125-87c1-d8f5b588491d'\r\n\t\t\tand ti.StartTime > GETDATE () - 7\r\n            and (ti.EndTime is null \r\n\t\t\t\t or DATEDIFF (MINUTE, ti.StartTime, ti.EndTime) > 480\r\n\t\t\t\t or ti.InstanceStatus = 3)\r\n\t) a";

        override internal cAutoDiagnostic runTest()
        {
            try
            {
                openSQLConnection();
                command.CommandText = SQlQuery;
                reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // The integer from SQL is cast straight to eAutoErrorLevel, so the CASE values
                    // must stay in step with that enum's numbers. A non-numeric value makes
                    // Int32.Parse throw into the catch below. The lowercase column names still
                    // resolve because SqlDataReader falls back to a case-insensitive name match.
                    errorLevel = (eAutoErrorLevel)Int32.Parse(reader["errorLevel"].ToString());
                    testResults = reader["summary"].ToString();
                    break;
                }
                cleanUpSQLConnection();
            }
            catch (Exception e)
            {
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = string.Format("Unable to complete this test: \"{0}\" {1}", ToString(), e.Message);
            }

            return this;
        }

    }
}
