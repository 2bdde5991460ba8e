/*
 * Counts managed, undeleted computers whose latest configuration request is over 30 days old or
 * that never sent one, and grades that count. The constructor hands both queries to the base class
 * through baseSQlQuery and baseDetailsSQlQuery. runTest executes only the count on the command
 * that openSQLConnection prepares, sets errorLevel and testResults, and returns itself. Any
 * exception on the way becomes an eTestException result rather than propagating.
 */
using System;

namespace SMPDiag
{
    class cTestAgentConnection : cAutoDiagnostic
    {
        /// <summary>
        /// The LEFT JOIN keeps computers with no request rows; their MAX is NULL, which the outer
        /// WHERE counts together with check-ins older than GETDATE() minus 30 days.
        /// </summary>
        private const string SQlQuery =
@"DECLARE @DateThreshold int
SET @DateThreshold = 30

SELECT COUNT (*)
FROM 
(
	SELECT vc.Guid AS CompGuid
	, MAX(ccr.StartTime) AS CheckIn
		FROM vRM_Computer vc
			LEFT JOIN Evt_NS_Client_Config_Request ccr ON ccr.ResourceGuid = vc.Guid
		WHERE (vc.IsManaged = 1 AND vc.Deleted = 0)
		GROUP BY vc.Guid
) AS old
WHERE (old.CheckIn IS NULL OR old.CheckIn < GETDATE() - @DateThreshold)";
        /// <summary>
        /// Lists the computers that the count includes, with NULL check-ins shown as 'Never' and
        /// sorted first, since ascending order puts NULLs first in SQL Server.
        /// </summary>
        private const string detailsSQlQuery =
@"DECLARE @DateThreshold int
SET @DateThreshold = 30

SELECT vci.Name 'Computer Name'
, ISNULL (CAST (old.CheckIn AS nvarchar (111)), 'Never') 'Last Configuration Request'
FROM 
(
	SELECT vc.Guid AS CompGuid
	, MAX(ccr.StartTime) AS CheckIn
		FROM vRM_Computer vc
			LEFT JOIN Evt_NS_Client_Config_Request ccr ON ccr.ResourceGuid = vc.Guid
		WHERE (vc.IsManaged = 1 AND vc.Deleted = 0)
		GROUP BY vc.Guid
) AS old
	JOIN vRM_Computer_Item vci ON vci.Guid = old.CompGuid
WHERE (old.CheckIn IS NULL OR old.CheckIn < GETDATE() - @DateThreshold)
ORDER BY old.CheckIn, 1";

        private long resultCount = 0;

        public cTestAgentConnection()
            : base()
        {
            setKB("");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.SMP;
            setAdditionalTestInfo("Managed agents request their configuration from the Notification Server on a schedule.  This test counts the managed computers that have sent no configuration request in the last 30 days.");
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
                    resultCount = Int64.Parse(reader[0].ToString());
                }
                cleanUpSQLConnection();

                // Example: 0 stale agents gives Information and a count of 0; 1234 gives Verify
                // and, in an en-US culture, "1,234" through the n0 format.
                errorLevel = resultCount > 0 ? eAutoErrorLevel.Verify : eAutoErrorLevel.Information;
                testResults = String.Format("Managed agents with no configuration request in 30 days: {0:n0}", resultCount);
            }
            catch (Exception e)
            {
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = String.Format("Unable to complete this test: \"{0}\" {1}", ToString(), e.Message);
            }
            return this;
        }
    }
}
