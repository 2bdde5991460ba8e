/*
 * Reads whether auto-shrink is on for the database picked by @DBName and grades it the opposite
 * way to the arithmetic-abort check: on is Verify, off is Information. Errors anywhere in the
 * query or parse become eTestException.
 */
using System;

namespace SMPDiag
{
    class cTestAutoShrink : cAutoDiagnostic
    {
        private const string SQlQuery = @"select is_auto_shrink_on
from sys.databases
Where name = @DBName";

        private const string detailsSQlQuery = @"";

        private bool autoShrink = true;

        public cTestAutoShrink()
        {
            setKB("HOWTO10723");
            baseSQlQuery = SQlQuery; 
            baseDetailsSQlQuery = detailsSQlQuery; 
            category = eTestCategory.SQL;
            setAdditionalTestInfo("Autoshrink can add unnecessary HDD and CPU overhead.  The exception to this rule is if a onetime cleanup of the database has cleared a large amount of data from the database and is unlikely to need to reuse that space in the near future.");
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
                    autoShrink = bool.Parse (reader[0].ToString());
				}
                cleanUpSQLConnection();

                // The field is not reset at the start of runTest, so the starting true applies
                // only to the first run of an instance.
                errorLevel = autoShrink ? eAutoErrorLevel.Verify : eAutoErrorLevel.Information;
                testResults = string.Format("'Auto Shrink' {0} (Recommended disabled)", autoShrink ? "ENABLED" : "DISABLED");
			}
			catch (Exception ex)
			{
				errorLevel = eAutoErrorLevel.eTestException;
				testResults = string.Format("Unable to complete this test: \"{0}\" {1}", ToString(), ex.Message);
			}
			
            return this;
		}
    }
}
