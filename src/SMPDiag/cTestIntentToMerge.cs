/*
 * Flags an Action-level finding when the stored definition of spMapMergedResourceWithIntentToMerge
 * contains the text WHILE 1=1, and reports Information otherwise. The constructor only sets
 * base-class metadata and query text. runTest does the database work through the inherited
 * connection, command and reader, and returns this so the caller reads errorLevel and testResults
 * from the same object.
 */
using System;
using System.Data.SqlClient;
using System.Linq;

namespace SMPDiag
{
    class cTestIntentToMerge : cAutoDiagnostic
    {
        public cTestIntentToMerge()
        {
            setKB("TECH183347");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.SMP;
        }

        const long errorSizeThreshold = 2000;
        const long warningSizeThreshold = 1000;
        readonly string infiniteLoopText = "WHILE 1=1";

        long itemTableSize = 0;

        const string SQlQuery =
"select ir.ROUTINE_DEFINITION \r\nfrom INFORMATION_SCHEMA.ROUTINES ir\r\nwhere ir.SPECIFIC_NAME='spMapMergedResourceWithIntentToMerge'";

        const string detailsSQlQuery =
"select ir.ROUTINE_DEFINITION \r\nfrom INFORMATION_SCHEMA.ROUTINES ir\r\nwhere ir.SPECIFIC_NAME='spMapMergedResourceWithIntentToMerge'";

        override internal cAutoDiagnostic runTest()
        {
            // Starts empty, so when no routine row comes back Contains finds nothing and the
            // Information branch is taken.
            string textToSearch = string.Empty;
            try
            {
                openSQLConnection();
                command.CommandText = SQlQuery;
                reader = command.ExecuteReader();
                // A later row overwrites an earlier one. A NULL definition becomes an empty string
                // through DBNull.ToString.
                while (reader.Read())
                {
                    textToSearch = reader[0].ToString();
                }
                cleanUpSQLConnection();

                // The match is an exact, case-sensitive substring search, so the loop written with
                // other spacing or casing does not match.
                if (textToSearch.Contains(infiniteLoopText))
                {
                    errorLevel = eAutoErrorLevel.Action;
                    testResults = "An old version of the stored proceedure spMapMergedResourceWithIntentToMerge found.";
                }
                else
                {
                    errorLevel = eAutoErrorLevel.Information;
                    testResults = "7.1 SP2 version of spMapMergedResourceWithIntentToMerge not detected";
                }
            }
            catch (Exception e)
            {
                errorLevel = eAutoErrorLevel.eTestException;
                // ToString() names the test in the message, so a failure can be traced to this
                // check.
                testResults = string.Format("Unable to complete this test: \"{0}\" {1}", ToString(), e.Message);
            }
            return this;
        }

    }
}
