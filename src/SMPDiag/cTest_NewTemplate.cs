/*
 * Runs one SQL query and turns its first row into an error level and a summary, falling back to a
 * count when the query leaves those columns NULL. The constructor here sets an empty KB and empty
 * queries with the PATCH category.
 */
using System;
using System.Data.SqlClient;
using System.Linq;

namespace SMPDiag
{
    class cTest_NewTemplate : cAutoDiagnostic
    {
        public cTest_NewTemplate()
        {
            setKB("");
            baseSQlQuery = "";
            baseDetailsSQlQuery = "";
            category = eTestCategory.PATCH;
        }

        long resultCount = 0;

        const string SQlQuery ="";

        const string detailsSQlQuery ="";

        override internal cAutoDiagnostic runTest()
        {
            try
            {
                openSQLConnection();
                command.CommandText = SQlQuery;
                reader = command.ExecuteReader();
                while (reader.Read())
                {
                    //Check to see if errorLevel return is blank
                    if (reader["errorLevel"] != DBNull.Value)
                    {
                        // A non-NULL errorLevel column is cast directly to eAutoErrorLevel, so the
                        // query must return numbers that match the enum's values.
                        errorLevel = (eAutoErrorLevel)Int32.Parse(reader["errorLevel"].ToString());
                    }
                    //get error level from raw count and set an "or" criteria
                    else
                    {
                        // With errorLevel NULL, the first column is read as a count: 5 gives
                        // Action, 0 gives Information.
                        resultCount = Int64.Parse(reader[0].ToString());
                        errorLevel = (resultCount > 0) ? eAutoErrorLevel.Action : eAutoErrorLevel.Information;
                    }
                    //Construct summary string if it isn't specified in the query
                    if (reader["summary"] != DBNull.Value)
                    {
                        testResults = reader["summary"].ToString();
                    }
                    else
                    {
                        // A NULL summary yields the count alone, so 1234 becomes ": 1,234" under
                        // an English culture.
                        testResults = String.Format(": {0:n0}", resultCount);
                    }
                    break;
                }
                cleanUpSQLConnection();
            }
            catch (Exception e)
            {
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = string.Format("Unable to complete this test: \"{0}\" {1}", ToString(), e.Message);
            }

            return this;
        }

    }
}
