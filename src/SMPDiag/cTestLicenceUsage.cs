/*
 * Counts licensing policies whose in-use licenses have reached a threshold percentage of their
 * total, and grades the result. The constructor hands both queries, a KB reference, the category
 * and explanatory text to the base class. runTest opens the connection, reads the single COUNT
 * value and closes the connection, then sets errorLevel and testResults.
 */
using System;
using System.Data.SqlClient;

namespace SMPDiag
{
    class cTestLicenceUsage : cAutoDiagnostic
    {
        private double resultCount = 0;
        private const double percentConcern = 100;
        /// <summary>
        /// For example, 50 of 50 licenses in use gives 100 and is counted, while 49 of 50 gives 98
        /// and is not.
        /// </summary>
        private string SQlQuery =
                @"DECLARE @licenseThreshold float
SET @licenseThreshold = 100 --Amount in percent of licenses used
SELECT count (i.Name)
FROM LicenseStatus ls
    JOIN Item i ON i.Guid = ls.LicensingPolicyGuid
WHERE ls.LicenseInUseCount > 0 AND 100 * (cast (ls.LicenseInUseCount as float) / cast (ls.TotalCount as float)) >= @licenseThreshold";
        private const string detailsSQlQuery = 
            @"DECLARE @licenseThreshold float
SET @licenseThreshold = 100 --Amount in percent of licenses used
SELECT i.Name 'Solution', ls.TotalCount 'Total Count', ls.LicenseInUseCount 'License In Use Count'
FROM LicenseStatus ls
    JOIN Item i ON i.Guid = ls.LicensingPolicyGuid
WHERE ls.LicenseInUseCount > 0 AND 100 * (cast (ls.LicenseInUseCount as float) / cast (ls.TotalCount as float)) >= @licenseThreshold";
        public cTestLicenceUsage()
            : base()
        {
            setKB("HOWTO9437");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.SMP;
            setAdditionalTestInfo(@"Licensing has a large impact on the performance and behavior of the Notification Server and its solutions.  It is important to make sure that licenses have not been exceeded and AUP is not expired.");
        }
        internal override cAutoDiagnostic runTest()
        {
            try
            {
                openSQLConnection();
                command.CommandText = SQlQuery;
                reader = command.ExecuteReader();
                while(reader.Read())
                {
                    // COUNT yields one row, so the loop keeps that single value.
                    resultCount = float.Parse(reader[0].ToString());
                }
                cleanUpSQLConnection();

                // Any policy at or over the threshold asks the user to verify it; when there are
                // none the result is only informational.
                errorLevel = resultCount > 0 ? eAutoErrorLevel.Verify : eAutoErrorLevel.Information;
                testResults = String.Format("Solutions using {0:n0}% licenses: {1:n0}", percentConcern, resultCount);
            }
            catch (Exception e)
            {
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = String.Format("Unable to complete this test: \"{0}\" {1}",ToString(),e.Message);
            }
            return this;
        }
    }
}
