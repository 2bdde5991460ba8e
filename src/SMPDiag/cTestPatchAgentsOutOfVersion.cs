/*
 * Counts the Software Update plug-ins whose version is lower than the one reported for the
 * Notification Server's own resource. Each version is wrapped in slashes and cast to hierarchyid
 * so that the parts are compared as numbers, one by one. For example, "/7.1.10/" sorts above
 * "/7.1.9/", although plain string order would put it below. runTest reads the single count, turns
 * it into an error level and a result text, and returns the check itself.
 */
using System;

namespace SMPDiag
{
    class cTestPatchAgentsOutOfVersion : cAutoDiagnostic
    {
        /// <summary>
        /// The reference version is read from the server's own row, which is found through the
        /// NSResourceGuid setting. Only agents that join to a computer item are counted.
        /// </summary>
        private const string SQlQuery =
@"DECLARE @CurrentPatchVersion nvarchar(20)
SET @CurrentPatchVersion = (
	SELECT [Product Version]
		FROM Inv_AeX_AC_Client_Agent
		WHERE _ResourceGuid = (Select Value from [ServerSettingGuids] where [Name]='NSResourceGuid') AND [Agent Name] = 'Software Update Plug-in'
	)

SELECT COUNT(*)
	FROM Inv_AeX_AC_Client_Agent aca
		JOIN vRM_Computer_Item vci ON vci.Guid = aca._ResourceGuid
	WHERE (aca.[Agent Name] = 'Software Update Plug-in') AND (CAST ('/' + aca.[Product Version] + '/' AS hierarchyid) < CAST ('/' + @CurrentPatchVersion + '/' AS hierarchyid))";
        /// <summary>
        /// Applies the same filter as the summary query, but returns one row for each older plug-in
        /// version together with its number of agents.
        /// </summary>
        private const string detailsSQlQuery =
@"DECLARE @CurrentPatchVersion nvarchar(20)
SET @CurrentPatchVersion = (
	SELECT [Product Version]
		FROM Inv_AeX_AC_Client_Agent
		WHERE _ResourceGuid = (Select Value from [ServerSettingGuids] where [Name]='NSResourceGuid') AND [Agent Name] = 'Software Update Plug-in'
	)

SELECT aca.[Product Version] AS [Plug-in Version]
, COUNT(aca._ResourceGuid) AS [Number of Agents]
	FROM Inv_AeX_AC_Client_Agent aca
		JOIN vRM_Computer_Item vci ON vci.Guid = aca._ResourceGuid
	WHERE (aca.[Agent Name] = 'Software Update Plug-in') AND (CAST ('/' + aca.[Product Version] + '/' AS hierarchyid) < CAST ('/' + @CurrentPatchVersion + '/' AS hierarchyid))
	GROUP BY aca.[Product Version]";

        /// <summary>
        /// Holds the last count that was read. It is only overwritten when the query returns a row.
        /// </summary>
        private long resultCount = 0;

        public cTestPatchAgentsOutOfVersion()
            : base()
        {
            setKB("");
            // Stores the summary and details queries in the base class. The details query is the
            // one SQLBehind later shows and runs.
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.PATCH;
            setAdditionalTestInfo("This test counts the Software Update plug-ins that are older than the one on the Notification Server.");
        }

        internal override cAutoDiagnostic runTest()
        {
            try
            {
                openSQLConnection();
                command.CommandText = SQlQuery;
                reader = command.ExecuteReader();
                // COUNT(*) returns one row, so the loop reads a single value from column 0 and
                // parses it as a 64-bit integer.
                while (reader.Read())
                {
                    resultCount = Int64.Parse(reader[0].ToString());
                }
                // The connection is released before the verdict is worked out, because the verdict
                // uses only resultCount.
                cleanUpSQLConnection();

                // Any older plug-in gives Verify and none gives Information. For example, a count
                // of 4 gives Verify with the text "Out of date Software Update plug-ins: 4". The
                // n0 format groups digits by culture, so 1500 becomes "1,500" under the invariant
                // culture.
                errorLevel = resultCount > 0 ? eAutoErrorLevel.Verify : eAutoErrorLevel.Information;
                testResults = String.Format("Out of date Software Update plug-ins: {0:n0}", resultCount);
            }
            catch (Exception e)
            {
                // A failure to connect, query or parse leaves the level at eTestException, and the
                // result text names the check and gives the exception message.
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = String.Format("Unable to complete this test: \"{0}\" {1}", ToString(), e.Message);
            }
            // Returns the check itself, so the caller can read its level and results straight
            // away.
            return this;
        }
    }
}
