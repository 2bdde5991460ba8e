/*
 * Reads one stored item's XML state for its grid row limit and flags it when that limit is above
 * the recommended 200. The constructor registers the query for display. runTest reads the value,
 * closes the connection and sets a Verify or Information result, or the exception result if any
 * step throws.
 */
using System;

namespace SMPDiag
{
    class cTestEnhancedView  :cAutoDiagnostic
    {
        const long recommended = 200;

        const string SQlQuery = @"SELECT i.Name AS 'Policy Name', 
[Enhanced view] = CAST(i.State AS XML).value('(/item/filterGridMaxDisplayedRows)[1]', 'NVARCHAR(100)')
FROM Item i
WHERE i.Guid = 'B54C1A5C-8E16-4233-9A2E-D4BCC46E3457'";

        const string detailsSQlQuery = @"";

        long resultCount = 0;

        public cTestEnhancedView()
        {
            
            setKB("HOWTO63148");

            //assign the queries for display
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
           
            category = eTestCategory.SMP;
        }

        internal override cAutoDiagnostic  runTest()
        {
      

            try
            {
                openSQLConnection();

                command.CommandText = SQlQuery;
                reader = command.ExecuteReader();

                while (reader.Read())
                {
                    // Column 1 is the XML value; a NULL turns into empty text, long.Parse then
                    // throws, and the catch reports it. If no row matches the guid, the loop never
                    // runs and the count stays 0, which reads as optimized.
                    resultCount =  long.Parse(reader[1].ToString());
                }

                cleanUpSQLConnection();

                // Example: 250 gives Verify with both numbers shown; exactly 200 still counts as
                // optimized.
                if (resultCount > recommended)
                {
                    errorLevel = eAutoErrorLevel.Verify;
                    testResults = String.Format("Enhanced Views displays too many results: {0:n0}. (Recommended <={1:n0})", resultCount,recommended );

                }
                else
                {
                    errorLevel = eAutoErrorLevel.Information;
                    testResults = String.Format("Enhanced Views optimized.");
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
