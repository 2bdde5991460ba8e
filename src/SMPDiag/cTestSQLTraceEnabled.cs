/*
 * Runs DBCC TRACESTATUS() against the database and looks only at whether it returns any row. A row
 * means trace logging is reported as enabled and flagged for verification; no row means it is
 * reported as disabled at information level.
 */
using System;
using System.Windows.Forms;

namespace SMPDiag
{
    class cTestSQLTraceEnabled : cAutoDiagnostic
    {
        private const string SQlQuery = @"DBCC TRACESTATUS()";
		private const string detailsSQlQuery = @"DBCC TRACESTATUS()";
        private long resultCount = 0;

        public cTestSQLTraceEnabled()
        {
            setKB("HOWTO10723");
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
                
				// If there are any traces enabled
				while (reader.Read())
				{
					// Only the presence of a row matters, so the count is fixed at 1 and reading
					// stops at the first row.
					resultCount = 1;
                    break;  // Once we find one, exit.
				}

				cleanUpSQLConnection();

                // With zero rows resultCount stays 0, which gives Information and the text
                // "Disabled".
                errorLevel = (resultCount > 0) ? eAutoErrorLevel.Verify : eAutoErrorLevel.Information;
			    testResults = String.Format ("SQL level trace logging {0}.  (Recommended disabled when not troubleshooting)",																					resultCount > 0 ? "Enabled" : "Disabled");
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
