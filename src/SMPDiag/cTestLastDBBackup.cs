/*
 * Checks the SQL Server maintenance-plan logs in msdb for a database backup of the current
 * database within the last 7 days, and reports the outcome as summary text plus an error level.
 * The constructor registers both queries, a KB reference, the SQL category and the advice text
 * with the cAutoDiagnostic base. runTest opens the connection, runs the summary query, keeps only
 * the first returned row and casts its numeric errorlevel to eAutoErrorLevel. Any exception turns
 * the result into eTestException carrying the error message.
 */
using System;
using System.Linq;

namespace SMPDiag
{
    /// <summary>
    /// This test is checking for SQL Mainenance Plans that have Backup the Database
    /// from the last 7 days.
    /// </summary>
    class cTestLastDBBackup : cAutoDiagnostic
    {
        /// <summary>
        /// If any backup log row matches, it returns one row per success flag, plan and subplan,
        /// newest end time first, with errorlevel 1 for a failure and 2 otherwise. If none match,
        /// it returns a single row with errorLevel 1.
        /// </summary>
        private const string SQlQuery = 
@" if exists 
      (
            select 1
            from msdb.dbo.sysmaintplan_plans p
            left join msdb.dbo.sysmaintplan_subplans sp on sp.plan_id = p.id
            left join msdb.dbo.[sysmaintplan_log] pl on pl.plan_id = sp.plan_id
            left join msdb.dbo.[sysmaintplan_logdetail] pld on pld.task_detail_id = pl.task_detail_id
                     and pld.line1 like 'Back Up Database%'
            where line3 like + '%' + DB_NAME () + '%'
            and pl.start_time > GETDATE () - 7
            group by pld.succeeded, p.id, sp.subplan_id
      )
begin 
select 'Last DB Backup ' + case When pld.succeeded = 1 then 'Succeeded' else 'Failed' end + ' on ' + cast (MAX (pld.end_time) as nvarchar (111)) as 'Summary' 
            ,case 
            when MAX (pld.end_time) < getdate () -7 or pld.succeeded  <> 1 then 1
            else 2
      end
      as 'errorlevel'
from msdb.dbo.sysmaintplan_plans p
left join msdb.dbo.sysmaintplan_subplans sp on sp.plan_id = p.id
left join msdb.dbo.[sysmaintplan_log] pl on pl.plan_id = sp.plan_id
left join msdb.dbo.[sysmaintplan_logdetail] pld on pld.task_detail_id = pl.task_detail_id
       and pld.line1 like 'Back Up Database%'
where line3 like + '%' + DB_NAME () + '%'
and pl.start_time > GETDATE () - 7
group by pld.succeeded, p.id, sp.subplan_id
order by MAX (pld.end_time) desc
end
else 
select 'summary' = 'No Backups detected in the last 7 days', 'errorLevel' = 1";

        /// <summary>
        /// Uses the same grouping as the summary query but has no fallback row and no ordering, so
        /// it can return zero rows.
        /// </summary>
        private const string detailsSQlQuery = 
@" select 'Last DB Backup ' + case When pld.succeeded = 1 then 'Succeeded' else 'Failed' end + ' on ' + cast (MAX (pld.end_time) as nvarchar (111)) as 'Summary' 
            ,case 
            when MAX (pld.end_time) < getdate () -7 or pld.succeeded  <> 1 then 1
            else 2
      end
      as 'errorlevel'
from msdb.dbo.sysmaintplan_plans p
left join msdb.dbo.sysmaintplan_subplans sp on sp.plan_id = p.id
left join msdb.dbo.[sysmaintplan_log] pl on pl.plan_id = sp.plan_id
left join msdb.dbo.[sysmaintplan_logdetail] pld on pld.task_detail_id = pl.task_detail_id
       and pld.line1 like 'Back Up Database%'
where line3 like + '%' + DB_NAME () + '%'
and pl.start_time > GETDATE () - 7
group by pld.succeeded, p.id, sp.subplan_id";

        /// <summary>
        /// This test is checking for SQL Mainenance Plans that have Backup the Database
        /// from the last 7 days.
        /// </summary>
        public cTestLastDBBackup()
        {
            setKB("HOWTO44101");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.SQL;
            setAdditionalTestInfo("It is highly recommended that backups are being taken of the Symantec_CMDB database.\r\n\r\nThis test is checking to see if a Backup:\r\n- Completed successfully \r\n- In the last 7 days");
        }

        /// <summary>
        /// Runs the 'Backup the Database from the last 7 days test and sets the error level accordingly'
        /// </summary>
        internal override cAutoDiagnostic runTest()
        {
            try
            {
                openSQLConnection();

                command.CommandText = SQlQuery;
                reader = command.ExecuteReader();
                // The loop stops after the first row, which is the newest group. For example, with
                // a failure yesterday and a success three days ago, the failure row is read and
                // the level is 1.
                while (reader.Read())
                {
                    errorLevel = (eAutoErrorLevel)int.Parse(reader["errorLevel"].ToString());
                    testResults = reader["summary"].ToString();
                    break;
                }

                cleanUpSQLConnection();
            }
            catch (Exception e)
            {
                // The exception path replaces whatever the first row may already have set.
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = String.Format("Unable to complete this test: \"{0}\" {1}", this.ToString(), e.Message);
            }

            // Returns this instance so the caller can read errorLevel and testResults from the
            // returned object.
            return this;
        }
    }
}
