/*
 * Compares the collation of the @dbname database with the server's default collation and reports
 * Action on any difference, Information when they agree. The query returns both values in one row,
 * which runTest reads by column position.
 */
using System;

namespace SMPDiag
{
    class cTestCollation : cAutoDiagnostic
    {
        private const string SQlQuery = @"SELECT  d.name, d.collation_name 'Database Collation', (SELECT SERVERPROPERTY ('Collation')) 'Server Collation'
FROM sys.databases d
where name = @dbname";

        private const string detailsSQlQuery = @"";

        private long collationMismatch = 0;
        private string Database = string.Empty;
        private string Server = string.Empty;
        public cTestCollation()
        {
            setKB("HOWTO9352");
            baseSQlQuery = SQlQuery; 
            baseDetailsSQlQuery = detailsSQlQuery; 
            category = eTestCategory.SQL;
            setAdditionalTestInfo("The database and instance collation need to match.  If one is a different language than another or case sensative and the other is not, we can run into irregular problems.");
		}

		internal override cAutoDiagnostic runTest()
        {
			try
			{
                openSQLConnection();
				command.CommandText = SQlQuery;
				reader = command.ExecuteReader();
        
				// Columns 1 and 2 are the database and server collations; column 0, the database
				// name, is not read.
				while (reader.Read())
				{
                    Database = reader[1].ToString();
                    Server = reader[2].ToString();
				}
                cleanUpSQLConnection();

                // This is an ordinal, case-sensitive string comparison. With no matching row both
                // values stay empty and compare equal, giving Information with an empty collation
                // shown.
                if (Database != Server)
                {
                    base.errorLevel = eAutoErrorLevel.Action;
                    // Only placeholders {1} and {2} are used, so the text reads "Collation
                    // mismatch: server=[X] vs db=[Y]" with the server value first.
                    base.testResults = string.Format("Collation mismatch: server=[{1}] vs db=[{2}]", collationMismatch, Server, Database);
                }
                else
                {
                    base.errorLevel = eAutoErrorLevel.Information;
                    base.testResults = string.Format("SQL collation: [{2}]", collationMismatch, Server, Database);
                }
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
