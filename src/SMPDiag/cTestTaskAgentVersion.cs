/*
 * Counts client task agents whose version is older than the agent on the resource named by the
 * NSResourceGuid server setting. runTest executes the count query and grades the result. The
 * details query groups the same agents by version.
 */
using System;
using System.Data.SqlClient;

namespace SMPDiag
{
    class cTestTaskAgentVersion : cAutoDiagnostic
    {
        /// <summary>
        /// Each version is wrapped in slashes and cast to hierarchyid so its dotted parts compare
        /// as numbers. For example, 7.1.900 sorts below 7.1.8280, although a string compare would
        /// put it above.
        /// </summary>
        private const string SQlQuery =
@"DECLARE @CurrentTaskVersionBuild nvarchar(12)
SET @CurrentTaskVersionBuild = (
	SELECT [Product Version]
		FROM Inv_AeX_AC_Client_Agent
		WHERE _ResourceGuid = (Select Value from [ServerSettingGuids] where [Name]='NSResourceGuid') AND [Agent Name] = 'Altiris Client Task Agent'
	)

SELECT COUNT(*)
	FROM Inv_Client_Task_Resources ctr
		JOIN Inv_AeX_AC_Client_Agent aca on aca._ResourceGuid = ctr._ResourceGuid
	WHERE ([Agent Name] = 'Altiris Client Task Agent') AND (CAST ('/' + aca.[Product Version] + '/' AS hierarchyid) < CAST ('/' + @CurrentTaskVersionBuild + '/' AS hierarchyid))";
        private const string detailsSQlQuery =
@"DECLARE @CurrentTaskVersionBuild nvarchar(12)
SET @CurrentTaskVersionBuild = (
	SELECT [Product Version]
		FROM Inv_AeX_AC_Client_Agent
		WHERE _ResourceGuid = (Select Value from [ServerSettingGuids] where [Name]='NSResourceGuid') AND [Agent Name] = 'Altiris Client Task Agent'
	)

SELECT aca.[Product Version] AS [Agent Verion]
, COUNT(ctr._ResourceGuid) AS [Number of Agents]
	FROM Inv_Client_Task_Resources ctr
		JOIN Inv_AeX_AC_Client_Agent aca on aca._ResourceGuid = ctr._ResourceGuid
	WHERE ([Agent Name] = 'Altiris Client Task Agent') AND (CAST ('/' + aca.[Product Version] + '/' AS hierarchyid) < CAST ('/' + @CurrentTaskVersionBuild + '/' AS hierarchyid))
	GROUP BY aca.[Product Version]";
        private long resultCount = 0;
        public cTestTaskAgentVersion()
            : base()
        {
            setKB("");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            // Links the test to a console item by this fixed GUID, and the category places it
            // among the task tests.
            setConsoleLinkItemGuid(new Guid("e7a645c4-eaab-43ca-9bf3-22705a2f363c"));
            category = eTestCategory.TASK;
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
                    // COUNT(*) returns one row, so resultCount ends as that count.
                    resultCount = Int64.Parse(reader[0].ToString());
                }
                cleanUpSQLConnection();

                errorLevel = resultCount > 0 ? eAutoErrorLevel.Verify : eAutoErrorLevel.Information;
                testResults = String.Format("Out of date client task agents: {0:n0}", resultCount);
            }
            catch (Exception e)
            {
                // On any failure, including a query error, the test is marked as an exception and
                // the message names the test through ToString().
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = String.Format("Unable to complete this test: \"{0}\" {1}", ToString(), e.Message);
            }
            return this;
        }
    }
}
