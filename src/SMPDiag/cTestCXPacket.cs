/*
 * Reads what share of SQL Server wait time goes to CXPACKET waits, from sys.dm_os_wait_stats, and
 * grades it against fixed thresholds. The constructor registers the summary and detail queries
 * with the base class. runTest opens the base connection, reads the percentage through the shared
 * command and reader, and releases the connection before it grades. Shares of 50 or more are
 * Action, 20 up to 50 are Verify, 1 or less are also Verify, and anything in between is
 * Information.
 */
using System;
using System.Data.SqlClient;

namespace SMPDiag
{
    class cTestCXPacket : cAutoDiagnostic
    {
        /// <summary>
        /// Percentage is each wait type's share of total wait time after the listed wait types are
        /// dropped, so CXPACKET's figure shifts with that list. A share that rounds to 0.00 returns
        /// no row.
        /// </summary>
        private const string SQlQuery =
            @"with Waits as
(
       select wait_type [Wait Type], 100.0 * wait_time_ms / sum(wait_time_ms) over() Percentage
       from sys.dm_os_wait_stats
       where wait_type not in 
       (
             'CLR_SEMAPHORE', 'LAZYWRITER_SLEEP', 'RESOURCE_QUEUE', 'SLEEP_TASK',
             'SLEEP_SYSTEMTASK', 'SQLTRACE_BUFFER_FLUSH', 'WAITFOR', 'LOGMGR_QUEUE',
             'CHECKPOINT_QUEUE', 'REQUEST_FOR_DEADLOCK_SEARCH', 'XE_TIMER_EVENT', 'BROKER_TO_FLUSH',
             'BROKER_TASK_STOP', 'CLR_MANUAL_EVENT', 'CLR_AUTO_EVENT', 'DISPATCHER_QUEUE_SEMAPHORE',
             'FT_IFTS_SCHEDULER_IDLE_WAIT', 'XE_DISPATCHER_WAIT', 'XE_DISPATCHER_JOIN', 'BROKER_EVENTHANDLER',
             'TRACEWRITE', 'FT_IFTSHC_MUTEX', 'SQLTRACE_INCREMENTAL_FLUSH_SLEEP',
             'BROKER_RECEIVE_WAITFOR', 'ONDEMAND_TASK_QUEUE', 'DBMIRROR_EVENTS_QUEUE',
             'DBMIRRORING_CMD', 'BROKER_TRANSMITTER', 'SQLTRACE_WAIT_ENTRIES',
             'SLEEP_BPOOL_FLUSH', 'SQLTRACE_LOCK'
       )
)

select cast(Percentage as decimal(14,2)) Percentage
from Waits
where cast(Percentage as decimal(14,2)) > 0.00
and [Wait Type] = 'CXPACKET'
order by Percentage desc
";
        /// <summary>
        /// Lists the five largest wait shares with their task counts and seconds, so CXPACKET can
        /// be compared with the other waits.
        /// </summary>
        private const string detailsSQlQuery =
           @"with Waits as
(
       select wait_type [Wait Type], waiting_tasks_count [Wait Counts],
             wait_time_ms / 1000.0 [Wait Seconds], 
             100.0 * wait_time_ms / sum(wait_time_ms) over() Percentage
       from sys.dm_os_wait_stats
       where wait_type not in 
       (
             'CLR_SEMAPHORE', 'LAZYWRITER_SLEEP', 'RESOURCE_QUEUE', 'SLEEP_TASK',
             'SLEEP_SYSTEMTASK', 'SQLTRACE_BUFFER_FLUSH', 'WAITFOR', 'LOGMGR_QUEUE',
             'CHECKPOINT_QUEUE', 'REQUEST_FOR_DEADLOCK_SEARCH', 'XE_TIMER_EVENT', 'BROKER_TO_FLUSH',
             'BROKER_TASK_STOP', 'CLR_MANUAL_EVENT', 'CLR_AUTO_EVENT', 'DISPATCHER_QUEUE_SEMAPHORE',
             'FT_IFTS_SCHEDULER_IDLE_WAIT', 'XE_DISPATCHER_WAIT', 'XE_DISPATCHER_JOIN', 'BROKER_EVENTHANDLER',
             'TRACEWRITE', 'FT_IFTSHC_MUTEX', 'SQLTRACE_INCREMENTAL_FLUSH_SLEEP',
             'BROKER_RECEIVE_WAITFOR', 'ONDEMAND_TASK_QUEUE', 'DBMIRROR_EVENTS_QUEUE',
             'DBMIRRORING_CMD', 'BROKER_TRANSMITTER', 'SQLTRACE_WAIT_ENTRIES',
             'SLEEP_BPOOL_FLUSH', 'SQLTRACE_LOCK'
       )
)

select top 5 [Wait Type], [Wait Counts],
       cast([Wait Seconds] as decimal(14,3)) [Wait Seconds],
       cast(Percentage as decimal(14,2)) Percentage
from Waits
where cast(Percentage as decimal(14,2)) > 0.00
order by Percentage desc";
        /// <summary>
        /// runTest does not reset this value. If the query returns no row, it keeps the value it
        /// already holds, which is 0 on a new instance.
        /// </summary>
        private double percent = 0;
        private double errorThreshold = 50;
        private double warningThreshold = 20;
        private double tooLowThreshold = 1;
        public cTestCXPacket()
            : base()
        {
            setKB("HOWTO10723");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.SQL;
            setAdditionalTestInfo("CXPacket occure when SQL divides a process into multiple Processors.  This is the amount of time waiting for the overhead and another CPU (numa node) to be available.  If this is happening too often, it can take longer for simple tasks to finish than if the task had not been broken appart.  A target wait time relative to other waits is between 3% and 20%.");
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
                    percent = Double.Parse(reader[0].ToString());
                }
                cleanUpSQLConnection();

                // The checks run from the highest threshold down, so 55 is Action rather than
                // Verify. A share of 0.8, or no row at all, falls to the too-low branch and is
                // also Verify.
                if (percent >= errorThreshold)
                {
                    errorLevel = eAutoErrorLevel.Action;
                }
                else if (percent >= warningThreshold)
                {
                    errorLevel = eAutoErrorLevel.Verify;
                }
                else if (percent <= tooLowThreshold)
                {
                    errorLevel = eAutoErrorLevel.Verify;
                }
                else
                {
                    errorLevel = eAutoErrorLevel.Information;
                }
                // The n0 format rounds to a whole number, so 19.6 prints as 20% even though it is
                // graded Information.
                testResults = String.Format("CXPacket wait times: {0:n0}%", percent);
            }
            catch (Exception e)
            {
                // Any failure, including a parse of a non-numeric value, is reported in the result
                // instead of being thrown.
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = String.Format("Unable to complete this test: \"{0}\" {1}", ToString(), e.Message);
            }
            return this;
        }
    }
}
