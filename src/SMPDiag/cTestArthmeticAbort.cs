/*
 * Reads the arithmetic-abort flag of the database named by the @DBName parameter and grades it:
 * enabled is Information, disabled is Action. Any failure in the connection, the query or the
 * parse is reported as eTestException with the exception's message.
 */
using System;

namespace SMPDiag
{
    class cTestArthmeticAbort : cAutoDiagnostic
    {
        private const string SQlQuery = @"select is_arithabort_on
from sys.databases
Where name = @DBName";

        private const string detailsSQlQuery = @"";

        /// <summary>
        /// Starts true, so when no database row matches, the test reports ENABLED at Information
        /// level.
        /// </summary>
        private bool arithabort = true;

        public cTestArthmeticAbort()
        {
            setKB("HOWTO10723");
            baseSQlQuery = SQlQuery; 
            baseDetailsSQlQuery = detailsSQlQuery; 
            category = eTestCategory.SQL;
            setAdditionalTestInfo("The SMP QA team's indicate better performance when enabling SQL's arthmetic abort.");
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
                    // The bit column's text is "True" or "False", which bool.Parse accepts; a NULL
                    // gives empty text, which throws into the catch block.
                    arithabort = bool.Parse (reader[0].ToString());
				}
                cleanUpSQLConnection();

                errorLevel = arithabort ? eAutoErrorLevel.Information : eAutoErrorLevel.Action;
                testResults = string.Format("'Arithmetic Abort' {0} (Recommended enabled)", arithabort ? "ENABLED" : "DISABLED");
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
