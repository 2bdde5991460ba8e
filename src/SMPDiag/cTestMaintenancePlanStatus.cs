/*
 * Checks the last seven days of SQL Server maintenance plan history for Rebuild Index and Update
 * Statistics subplans whose log mentions the current database. The SQL computes both a summary
 * string and a numeric error level itself. runTest casts that number straight to eAutoErrorLevel
 * and keeps the summary text. detailsSQlQuery lists the failing or slow subplan runs for
 * drill-down.
 */
using System;
using System.Windows.Forms;

namespace SMPDiag
{
    class cTestMaintenancePlanStatus : cAutoDiagnostic
    {
        /// <summary>
        /// If no matching log row exists in the window, it returns "None Exist" with level 0.
        /// Otherwise it counts detail rows with succeeded &lt;&gt; 1: more than 5 gives 0, 1 to 5
        /// gives 1, and none gives 2. Three failed runs therefore give "Maintenance plan failures:
        /// 3" and level 1. The existence check counts any logged run, so a plan with only successes
        /// reaches the second branch and reports 0 failures at level 2. These integers must equal
        /// eAutoErrorLevel's values, because they are cast directly.
        /// </summary>
        const string SQlQuery =
                //Verify we actually have a plan, otherwise ignore this test.
                "if not exists (" +
                "\r\nselect pld.succeeded, MAX (pld.end_time) 'EndTime'" +
                "\r\nfrom msdb.dbo.sysmaintplan_plans p" +
                "\r\nleft join msdb.dbo.sysmaintplan_subplans sp on sp.plan_id = p.id" +
                "\r\nleft join msdb.dbo.[sysmaintplan_log] pl on pl.plan_id = sp.plan_id" +
                "\r\nleft join msdb.dbo.[sysmaintplan_logdetail] pld on pld.task_detail_id = pl.task_detail_id" +
                "\r\n       and (pld.line1 like 'Rebuild Index%' or pld.line1 like 'Update Statistics%')" +
                "\r\nwhere line3 like '%' + DB_NAME () + '%'" +
                "\r\nand pl.start_time > GETDATE () - 7" +
                "\r\ngroup by pld.succeeded, p.id, sp.subplan_id)" +
                
                "\r\n" +
                "\r\nbegin" +
                "\r\n" +
                "\r\nselect 'Maintenance Plan Status: None Exist' as Summary, 0 as  'errorlevel'" +
                "\r\n" +
                "\r\nend" +
                "\r\n" +
                "\r\nelse " +
                "\r\nbegin" +
                "\r\n" +
                "\r\nselect top 1 'Maintenance plan failures: ' + cast (COUNT (*) as nvarchar (20)) as 'Summary' " +
                "\r\n            ,case " +
                "\r\n            when count (pld.succeeded) > 5 then 0" +//too many failures
                "\r\n            when count (pld.succeeded) >= 1  then 1" +//some failures
                "\r\n            else 2" +
                "\r\n      end" +
                "\r\n      as 'errorlevel'" +
                "\r\nfrom msdb.dbo.sysmaintplan_plans p" +
                "\r\nleft join msdb.dbo.sysmaintplan_subplans sp on sp.plan_id = p.id" +
                "\r\nleft join msdb.dbo.[sysmaintplan_log] pl on pl.plan_id = sp.plan_id" +
                "\r\nleft join msdb.dbo.[sysmaintplan_logdetail] pld on pld.task_detail_id = pl.task_detail_id" +
                "\r\n       and (pld.line1 like 'Rebuild Index%' or pld.line1 like 'Update Statistics%')" +
                "\r\nwhere line3 like '%' + DB_NAME () + '%'" +
                "\r\nand pld.succeeded <> 1" +
                "\r\nand pl.start_time > GETDATE () - 7" +
                "\r\nend" +
                "\r\n";

        const string detailsSQlQuery =
                "select " +
                "\r\n        p.name as 'Maintenance Plan'" +
                "\r\n       ,pld.line1 'SubPlan'" +
                "\r\n       ,CASE WHEN pld.succeeded = 1 THEN 'Success' ELSE 'Failed' END 'SubPlan Success'" +
                "\r\n       ,pld.[error_message] 'Error Message'" +
                "\r\n       ,ISNULL (pld.[error_number], '') 'Error Number'" +
                "\r\n       ,pld.start_time 'Start Time'" +
                "\r\n       ,pld.end_time 'End Time'" +
                "\r\n       ,substring (pld.line4, 9, 1000) 'Objects'" +
                "\r\n       ,pld.line5 'Settings'" +
                "\r\nfrom msdb.dbo.sysmaintplan_plans p" +
                "\r\nleft join msdb.dbo.sysmaintplan_subplans sp on sp.plan_id = p.id" +
                "\r\nleft join msdb.dbo.[sysmaintplan_log] pl on pl.plan_id = sp.plan_id" +
                "\r\nleft join msdb.dbo.[sysmaintplan_logdetail] pld on pld.task_detail_id = pl.task_detail_id" +
                "\r\n       and pld.line1 like 'Rebuild Index%'" +
                "\r\nwhere line3 like '%' + @DBName + '%'" +
                "\r\nand( pld.succeeded <> 1" +
                "\r\nor datediff (MINUTE, pl.start_time, pl.end_time) > 30)" +
                "\r\nand pl.start_time > GETDATE () - 7" +
                "\r\n" +
                "\r\nunion" +
                "\r\n" +
                "\r\nselect " +
                "\r\n        p.name as 'Maintenance Plan'" +
                "\r\n       ,pld.line1 'SubPlan'" +
                "\r\n       ,CASE WHEN pld.succeeded = 1 THEN 'Success' ELSE 'Failed' END 'SubPlan Success'" +
                "\r\n       ,pld.[error_message] 'Error Message'" +
                "\r\n       ,ISNULL (pld.[error_number], '') 'Error Number'" +
                "\r\n       ,pld.start_time 'Start Time'" +
                "\r\n       ,pld.end_time 'End Time'" +
                "\r\n       ,substring (pld.line4, 9, 1000) 'Objects'" +
                "\r\n       ,pld.line5 'Settings'" +
                "\r\nfrom msdb.dbo.sysmaintplan_plans p" +
                "\r\nleft join msdb.dbo.sysmaintplan_subplans sp on sp.plan_id = p.id" +
                "\r\nleft join msdb.dbo.[sysmaintplan_log] pl on pl.plan_id = sp.plan_id" +
                "\r\nleft join msdb.dbo.[sysmaintplan_logdetail] pld on pld.task_detail_id = pl.task_detail_id" +
                "\r\n       and pld.line1 like 'Update Statistics%'" +
                "\r\nwhere line3 like '%' + @DBName + '%'" +
                "\r\nand pld.succeeded <> 1" +
                "\r\nand pl.start_time > GETDATE () - 7";

        private long result = 0;

        public cTestMaintenancePlanStatus()
        {
            setKB("HOWTO8589");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.SQL;
        }

        internal override cAutoDiagnostic runTest()
        {
            try
            {
                openSQLConnection();
                command.CommandText = SQlQuery;
                reader = command.ExecuteReader();

                // Each branch of the SQL returns exactly one row, so the loop reads once. The
                // lookups 'errorLevel' and 'summary' differ in case from the aliases 'errorlevel'
                // and 'Summary', so they rely on the reader matching names without regard to case.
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
