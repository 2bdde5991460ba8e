/*
 * Checks whether instances of one task item's versions have failed, and lets the SQL choose both
 * the error level and the summary. The count query counts failed instances and maps that count to
 * an error level and a matching summary line. runTest reads the first row's two columns and casts
 * the level to eAutoErrorLevel. The detail query lists each failed instance with its start and end
 * times, newest end time first. The console link uses the same item guid as the queries.
 */
using System;

namespace SMPDiag
{
    class cTestUpdateTaskAssignment : cAutoDiagnostic
    {

        const string SQlQuery = @"DECLARE @AssignmentFailures INT
DECLARE @ErrorLevel INT


SET @AssignmentFailures =
       (
       SELECT COUNT(*)
              FROM ItemVersions iv
                     JOIN TaskInstances ti on ti.TaskVersionGuid = iv.VersionGuid
                     JOIN TaskInstanceStatus tis ON tis.TaskInstanceGuid = ti.TaskInstanceGuid
              WHERE iv.ItemGuid = '7AAD11B1-F209-4042-A1D8-FD8F784E560F'
                     AND tis.InstanceStatus = 3 --3 = Failed
       )

SET @ErrorLevel =
       (
       SELECT
              CASE
                     WHEN
                     (@AssignmentFailures >= 1)
                           THEN '1'
                     ELSE '2'
              END
       )

SELECT
       'Summary'=
              CASE
                     WHEN @ErrorLevel = 2
                           THEN 'Update Task Assignment executions are successful'
                     WHEN @ErrorLevel = 1 OR @ErrorLevel = 0
                           THEN 'Update Task Assignment executions have failures'
                     ELSE 'Could not verify Update Task Assignment'
              END
       ,'ErrorLevel'=
              @ErrorLevel";

         /// <summary>
         /// Repeats the variable setup of the count query, but only the final SELECT returns rows,
         /// read from the summary tables rather than TaskInstanceStatus.
         /// </summary>
         const string detailsSQlQuery = @"DECLARE @AssignmentFailures INT
DECLARE @ErrorLevel INT


SET @AssignmentFailures =
       (
       SELECT COUNT(*)
              FROM ItemVersions iv
                     JOIN TaskInstances ti on ti.TaskVersionGuid = iv.VersionGuid
                     JOIN TaskInstanceStatus tis ON tis.TaskInstanceGuid = ti.TaskInstanceGuid
              WHERE iv.ItemGuid = '7AAD11B1-F209-4042-A1D8-FD8F784E560F'
                     AND tis.InstanceStatus = 3 --3 = Failed
       )

SET @ErrorLevel =
       (
       SELECT
              CASE
                     WHEN
                     (@AssignmentFailures >= 1)
                           THEN '1'
                     ELSE '2'
              END
       )

SELECT
       tis.Name
       ,tis.StartTime
       ,tirs.EndTime
       ,'Failed' AS 'Status'
       FROM ItemVersions iv
              JOIN TaskInstances ti ON ti.TaskVersionGuid = iv.VersionGuid
              JOIN TaskInstanceResultSummaries tirs ON tirs.TaskInstanceGuid = ti.TaskInstanceGuid
              JOIN TaskInstanceSummaries tis ON tis.TaskInstanceGuid = ti.TaskInstanceGuid
       WHERE iv.ItemGuid = '7AAD11B1-F209-4042-A1D8-FD8F784E560F'
              AND tirs.InstanceStatus = '3'
       ORDER BY tirs.EndTime DESC";
        public cTestUpdateTaskAssignment()
        {
            //set the kb
            setKB("HOWTO21651");
            
            //assign the queries for display
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;

            //set the link in the opener
            setConsoleLinkItemGuid (new Guid("7aad11b1-f209-4042-a1d8-fd8f784e560f"));

            category = eTestCategory.TASK;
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
                    // Only the first row is used; with no row, both fields keep their previous
                    // values. A non-numeric ErrorLevel makes int.Parse throw into the catch.
                    errorLevel = (eAutoErrorLevel)int.Parse (reader["errorLevel"].ToString());
                    testResults = (reader["summary"].ToString());
                    break;
                }

                cleanUpSQLConnection();

                

            }
            catch (Exception ex)
            {
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = String.Format("Unable to complete this test: \"{0}\" {1}", this.ToString(), ex.Message);
            }




            return this;
        }
    }
}
