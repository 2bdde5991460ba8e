/*
 * Counts managed, undeleted computers that hold a license but have not sent a client configuration
 * request in the last 14 days. runTest runs the count query, closes the connection and grades the
 * count the same way as the other tests.
 */
using System;
using System.Data.SqlClient;

namespace SMPDiag
{
    class cTestOldClientsUsingLicenses : cAutoDiagnostic
    {
        /// <summary>
        /// The inner query takes each computer's latest request time. The inner join to item
        /// through liu keeps only computers that have a license row. A computer last seen 20 days
        /// ago is counted, and one seen 10 days ago is not.
        /// </summary>
        private const string SQlQuery =
@"DECLARE @DateThreshold int
SET @DateThreshold = 14

SELECT 
[Computer Count] = COUNT(distinct vci.Name)
FROM 
(
                SELECT vc.Guid AS CompGuid
                , MAX(ccr.StartTime) AS CheckIn
                                FROM vRM_Computer vc
                                                JOIN Evt_NS_Client_Config_Request ccr ON ccr.ResourceGuid = vc.Guid
                                WHERE (vc.IsManaged = 1 AND vc.Deleted = 0)
                                GROUP BY vc.Guid
) AS old
                LEFT JOIN LicenseInUse liu ON liu.ResourceGuid = old.CompGuid
                JOIN vRM_Computer_Item vci ON vci.Guid = old.CompGuid
                JOIN item i ON i.Guid = liu.LicensingPolicyGuid
WHERE (old.CheckIn < GETDATE() - @DateThreshold)";
        /// <summary>
        /// An empty string is passed as the details query.
        /// </summary>
        private const string detailsSQlQuery = 
            @"";
        private double resultCount = 0;
        public cTestOldClientsUsingLicenses()
            : base()
        {
            setKB("HOWTO9437");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.SMP;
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
                    resultCount = float.Parse(reader[0].ToString());
                }
                cleanUpSQLConnection();

                // Any inactive licensed agent raises the level to Verify.
                errorLevel = resultCount > 0 ? eAutoErrorLevel.Verify : eAutoErrorLevel.Information;
                testResults = String.Format("Inactive agents using licenses: {0:n0} ", resultCount);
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
