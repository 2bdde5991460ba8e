/*
 * Measures how many event queue entries are in processing state 2 and grades that count against
 * two thresholds. The constructor registers the count query and a per-queue breakdown for display.
 * runTest runs the count and closes the connection. It then picks Action, Verify or Information,
 * or the exception level if anything throws.
 */
using System;

namespace SMPDiag
{
    class cTestEventQueueProcessing : cAutoDiagnostic
    {
        const long nseErrorCount = 100;

        const string SQlQuery = @"select COUNT(id) 
from EventQueueEntry eqe
where eqe.ProcessingState = 2 ";

        /// <summary>
        /// Breakdown of the same entries, one row per QueueId with how many entries it has in state
        /// 2.
        /// </summary>
        const string detailsSQlQuery = @"SELECT Queueid AS [QUEUE ID], COUNT(Id) AS [THREADS IN USE] 
FROM EventQueueEntry where ProcessingState = 2 
GROUP BY ProcessingState, QueueId order by queueid, ProcessingState ";

        long nseCount = 0;

        public cTestEventQueueProcessing()
        {
            setKB("Tech183347");

            //assign the queries for display
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            
            category = eTestCategory.SMP;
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
                    nseCount =  long.Parse(reader[0].ToString());
                }

                cleanUpSQLConnection();

                // Worked cases: 101 or more gives Action, 51 through 100 gives Verify, 50 or fewer
                // gives Information. The lower bound of 50 is written inline rather than as a
                // constant.
                if (nseCount > nseErrorCount)
                {
                    errorLevel = eAutoErrorLevel.Action;
                    testResults = String.Format("Too many NSE threads active: {0:n0}", nseCount);
                }
                else
                {
                    if (nseCount > 50)
                    {
                        errorLevel = eAutoErrorLevel.Verify;
                        testResults = String.Format("Active NSE threads approaching threasholds: {0:n0}", nseCount);
                    }
                    else
                    {
                        errorLevel = eAutoErrorLevel.Information;
                        testResults = String.Format("Concurrent NSE thread count: {0:n0}", nseCount);
                    }
                }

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
