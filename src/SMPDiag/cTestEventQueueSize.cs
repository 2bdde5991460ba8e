/*
 * Reads three figures from the event queue table: its entry count, the age in days of its oldest
 * entry, and the summed entry size. It then grades the queue from those figures. runTest opens the
 * connection, runs the query and stores the row's values in fields. It then cleans up, maps the
 * count and backlog to an error level and formats a one-line summary. Any exception, including a
 * value that long.Parse rejects, sets the exception level and a message naming the test instead.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SMPDiag
{
    class cTestEventQueueSize : cAutoDiagnostic
    {
        /// <summary>
        /// Both thresholds are strict: exactly 3000 or 10000 entries stays in the lower band.
        /// </summary>
        private const long nseWarningLevel = 3000;
        private const long nseErrorLevel = 10000;
        private const string SQlQuery = @"declare @NSECount as bigint
declare @NSEDaysBacklog as bigint
declare @QueueSize as bigint

select @NSECount=COUNT(eqe.ID) from EventQueueEntry eqe
select @NSEDaysBacklog=DATEDIFF(DAY, ISNULL (min(eqe.CreatedDate),GETDATE()), getdate()) from EventQueueEntry eqe
select @QueueSize=ISNULL (SUM(eqe.Size),0) from EventQueueEntry eqe

select @NSECount as [NSE Count], @NSEDaysBacklog as [Days Backlog], @QueueSize  as [Queue Size]";
        private const string detailsSQlQuery = @"declare @NSECount as bigint
declare @NSEDaysBacklog as bigint
declare @QueueSize as bigint

select @NSECount=COUNT(eqe.ID) from EventQueueEntry eqe
select @NSEDaysBacklog=DATEDIFF(DAY, ISNULL (min(eqe.CreatedDate),GETDATE()), getdate()) from EventQueueEntry eqe
select @QueueSize=ISNULL (SUM(eqe.Size),0) from EventQueueEntry eqe

select @NSECount as [NSE Count], @NSEDaysBacklog as [Days Backlog], @QueueSize  as [Queue Size]";

        /// <summary>
        /// Filled from the query row on each run and used for both the grading and the summary
        /// text.
        /// </summary>
        private long nseCount = 0;
        private long NSEDaysBacklog = 0;
        private long QueueSize = 0;

        public cTestEventQueueSize()
        {
            setKB("Tech183347");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.SMP;
        }

        internal override cAutoDiagnostic runTest()
        {
            try
            {
                openSQLConnection();
                // An empty queue still returns one row: the count is 0, the days fall back to
                // today's date (0), and the size falls back to 0.
                command.CommandText = @"declare @NSECount as bigint
declare @NSEDaysBacklog as bigint
declare @QueueSize as bigint

select @NSECount=COUNT(eqe.ID) from EventQueueEntry eqe
select @NSEDaysBacklog=DATEDIFF(DAY, ISNULL (min(eqe.CreatedDate),GETDATE()), getdate()) from EventQueueEntry eqe
select @QueueSize=ISNULL (SUM(eqe.Size),0) from EventQueueEntry eqe

select @NSECount as [NSE Count], @NSEDaysBacklog as [Days Backlog], @QueueSize  as [Queue Size]";

                reader = command.ExecuteReader();
                // Handle all result fieldsin the result
                while (reader.Read())
                {
                    nseCount = long.Parse(reader[0].ToString());
					NSEDaysBacklog = long.Parse(reader[1].ToString());
					QueueSize = long.Parse(reader[2].ToString());
                }

                cleanUpSQLConnection();

                // Count is tested first, so 12000 entries gives Action whatever the backlog. 2000
                // entries with a 9-day backlog gives Verify. 2000 entries with 7 days gives
                // Information.
                if (nseCount > nseErrorLevel)
                    errorLevel = eAutoErrorLevel.Action;
                else
                    if (nseCount > nseWarningLevel || NSEDaysBacklog > 7)
                        errorLevel = eAutoErrorLevel.Verify;
                    else
                        errorLevel = eAutoErrorLevel.Information;

				// The n0 format adds group separators and drops decimals, so 12000 is shown as
				// 12,000 under an English culture.
				testResults = string.Format("Events in Queue: {0:n0}.  Days backlogged: {1:n0}.  Queue size: {2:n0}.", nseCount, NSEDaysBacklog, QueueSize);
            }
            catch (Exception testException)
            {
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = string.Format("Unable to complete this test: \"{0}\" {1}", ToString(), testException.Message);
            }

            return this;
        }
    }
}
