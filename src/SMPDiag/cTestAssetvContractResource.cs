/*
 * Checks whether the definition of the vContractResource view refers to vResourceHierarchy, and
 * reports the answer as a yes/no summary with an error level. The constructor registers the KB,
 * the summary query, an sp_helptext call that prints the view's text as the details, the ASSET
 * category and explanatory text. runTest reads the first row of the summary query and stops.
 */
using System;
using System.Data.SqlClient;
using System.Linq;

namespace SMPDiag
{
    class cTestAssetvContractResource : cAutoDiagnostic
    {
        public cTestAssetvContractResource()
        {
            setKB("TECH203764");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.ASSET;
            setAdditionalTestInfo("Many resources used by Asset Management Solution fall into the Resource Hierarchy of Contract.  The view referenced is highly used.\r\n\r\nThe current definition of the view is shown below.");
        }

        long resultCount = 0;

        /// <summary>
        /// With no GROUP BY the aggregate always yields exactly one row: 'Yes' with errorlevel 2
        /// when no matching view definition mentions vResourceHierarchy, otherwise 'No' with 1.
        /// </summary>
        const string SQlQuery =
"select 'Is the vContractResource view optimized: ' + case when COUNT (distinct v.TABLE_NAME) = 0 then 'Yes' else 'No' end as 'Summary' \r\n            ,case \r\n            when COUNT (distinct v.TABLE_NAME) > 0 then 1\r\n            else 2\r\n      end\r\n      as 'errorlevel'\r\nfrom INFORMATION_SCHEMA.VIEWS v\r\nwhere v.TABLE_NAME = 'vContractResource'\r\nand v.VIEW_DEFINITION like '%vResourceHierarchy%'";

        const string detailsSQlQuery = "sp_helptext vContractResource";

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
                    if (reader["errorLevel"] != null)
                    {
                        // The query names the column errorlevel; the reader's name lookup falls
                        // back to a case-insensitive match, so this still finds it. The number is
                        // cast straight to eAutoErrorLevel, so the query's 1 and 2 must line up
                        // with the enum's values.
                        errorLevel = (eAutoErrorLevel)Int32.Parse(reader["errorLevel"].ToString());
                    }
                    //get error level from raw count and set an "or" criteria
                    else
                    {
                        resultCount = Int64.Parse(reader["errorlevel"].ToString());
                        errorLevel = (resultCount > 0) ? eAutoErrorLevel.Action : eAutoErrorLevel.Information;
                    }
                    //Construct summary string if it isn't specified in the query
                    if (reader["summary"] != null)
                    {
                        testResults = reader["summary"].ToString();
                    }
                    else
                    {
                        testResults = String.Format(": {0:n0}", resultCount);
                    }
                    // Only the first row counts; leaving the loop here keeps any later row from
                    // overwriting the result.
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
