/*
 * Takes a snapshot of SQL Server sessions in the current database that have been blocked for more
 * than a minute and reports how many there are and the longest wait. runTest runs the summary
 * query, and an empty result means nothing matched. detailsSQlQuery goes to the base class and
 * lists both blockers and blocked sessions for drill-down. Exceptions turn the result into an
 * eTestException message.
 */
using System;
using System.Windows.Forms;

namespace SMPDiag
{
    class cTestBlocking : cAutoDiagnostic
    {
        const string SQlQuery =
                "select 'Number of waiting spids: ' + CAST (COUNT (spid) AS NVARCHAR (10)) + ' , Longest Wait (sec): ' + CAST (MAX (waittime) / 1000 AS NVARCHAR (100))" +
                "\r\nfrom sys.sysprocesses" +
                "\r\nwhere waittime > 60000" +//greater than a minute
                "\r\nand DB_NAME (dbid) = @DBName and blocked > 0";

        /// <summary>
        /// Selects sessions that block another session (their SPID appears in some blocked column)
        /// or are themselves blocked, across all databases joined to sys.sysdatabases, with each
        /// session's statement text taken from sys.dm_exec_sql_text.
        /// </summary>
        const string detailsSQlQuery =
                "select " +
                "\r\n        a.[Database], a.SPID, a.[Block SPID], a.Status, a.App, a.[Text], a.waittime, a.Command, a.wait, a.[CPU Time]" +
                "\r\n            ,a.[Disk]" +
                "\r\nfrom " +
                "\r\n        (" +
                "\r\nselect db.name [Database], procs1.spid SPID,  " +
                "\r\n        procs1.blocked [Block SPID], procs1.status [Status]," +
                "\r\n        procs1.cmd [Command], procs1.lastwaittype [Wait]," +
                "\r\n        procs1.cpu [CPU Time], procs1.physical_io [Disk]," +
                "\r\n        procs1.program_name [App], procs1.text [Text] ," +
                "\r\n        procs1.waittime," +
                "\r\n        GETDATE () BlockingTime" +
                "\r\nfrom " +
                "\r\n        (" +
                "\r\n               select procs.*, sql.text" +
                "\r\n               from sys.sysprocesses procs" +
                "\r\n                       outer apply    sys.dm_exec_sql_text(procs.sql_handle) sql" +
                "\r\n        ) procs1 " +
                "\r\n               join sys.sysdatabases db" +
                "\r\n                       on procs1.dbid = db.dbid " +
                "\r\n               outer apply " +
                "\r\n               (" +
                "\r\n                       select procs.*, sql.text" +
                "\r\n                       from sys.sysprocesses procs " +
                "\r\n                              outer apply        sys.dm_exec_sql_text(procs.sql_handle) sql " +
                "\r\n                       where procs.spid = procs1.blocked " +
                "\r\n               ) procs2 " +
                "\r\n        ) a" +
                "\r\nwhere a.[SPID] in (select blocked from sys.sysprocesses) or a.[Block SPID] > 0              " +
                "\r\norder by case when a.waittime = 0 then 1 else 0 end desc--Force the block to show at the topof the list" +
                "\r\n      , a.waittime desc";
                

        /// <summary>
        /// Holds the last summary string read; it stays on the instance and is overwritten by each
        /// successful query.
        /// </summary>
        string result = string.Empty;

        public cTestBlocking()
        {
            setKB("HOWTO9817");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.SMP;
            setAdditionalTestInfo(
                    "We are taking a snapshot in time of any blocking queries in the database.  Blocking can be by design, but will generally not block other threads for more than a few minutes." + 
                    "\r\n" +
                    "\r\nThis test is checking:" + 
                    "\r\n- Blocked queries" +
                    "\r\n- Waiting for longer than 60 seconds"
                );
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
                    result = reader[0].ToString();
                }
                cleanUpSQLConnection();

                // A NULL summary column is read back as DBNull, whose ToString is empty, so this
                // test separates "no blocked sessions" from a populated count.
                if (result != string.Empty)
                {
                    errorLevel = eAutoErrorLevel.Verify;
                    testResults = result;
                }
                else
                {
                    errorLevel = eAutoErrorLevel.Information;
                    testResults = string.Format("No database blocks at the time of this test.");
                }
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
