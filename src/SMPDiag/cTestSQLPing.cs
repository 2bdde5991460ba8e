/*
 * Times one trivial query to SQL Server and grades the round trip against two thresholds. The
 * stopwatch starts after openSQLConnection returns, so opening the connection is not timed.
 * Executing, reading the single row and closing the reader are timed. Any exception gives an
 * eTestException result.
 */
using System;
using System.Diagnostics;

namespace SMPDiag
{
    class cTestSQLPing : cAutoDiagnostic
    {
        private const string SQlQuery = @"SELECT @@SERVERNAME";
        private const string detailsSQlQuery = @"";

        //Round trip thresholds in milliseconds
        private const double verifyThreshold = 50;
        private const double actionThreshold = 500;

        private double pingTime = 0;
        private string serverName = string.Empty;

        public cTestSQLPing()
            : base()
        {
            setKB("");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.SQL;
            setAdditionalTestInfo(String.Format("This test times a trivial query from this computer to the SQL Server and back.  Every query of the Notification Server pays this time.  Over {0:n0} ms should be verified, and over {1:n0} ms needs action.", verifyThreshold, actionThreshold));
        }

        internal override cAutoDiagnostic runTest()
        {
            try
            {
                openSQLConnection();
                command.CommandText = SQlQuery;
                Stopwatch stopwatch = Stopwatch.StartNew();
                reader = command.ExecuteReader();
                while (reader.Read())
                {
                    serverName = reader[0].ToString();
                }
                // Closing the reader before stopping the clock counts draining the reply as part
                // of the round trip.
                reader.Close();
                stopwatch.Stop();
                pingTime = stopwatch.Elapsed.TotalMilliseconds;
                cleanUpSQLConnection();

                // Both comparisons are strict: exactly 50 ms is Information, 50.2 ms is Verify,
                // exactly 500 ms is still Verify, and 500.1 ms is Action.
                if (pingTime > actionThreshold)
                {
                    errorLevel = eAutoErrorLevel.Action;
                }
                else if (pingTime > verifyThreshold)
                {
                    errorLevel = eAutoErrorLevel.Verify;
                }
                else
                {
                    errorLevel = eAutoErrorLevel.Information;
                }
                // n0 rounds only for display: 49.6 ms shows as 50 ms yet was graded Information.
                testResults = String.Format("SQL Server \"{0}\" round trip: {1:n0} ms", serverName, pingTime);
            }
            catch (Exception e)
            {
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = String.Format("Unable to complete this test: \"{0}\" {1}", ToString(), e.Message);
            }
            return this;
        }
    }
}
