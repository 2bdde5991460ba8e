/*
 * Counts the active task service computers whose recorded task server version and build both
 * differ from those in the Notification Server's own Inv_Client_Task_Servers entry. The summary
 * query returns a single COUNT(*) value, which runTest reads and reports. The details query
 * selects the same computers with their name, version and build, and is only handed to the base
 * class.
 */
using System;
using System.Windows.Forms;

namespace SMPDiag
{
    class cTestTaskServerVersion : cAutoDiagnostic
    {
        /// <summary>
        /// Both variables come from the row whose _ResourceGuid equals the NSResourceGuid server
        /// setting. The final WHERE then compares every active task server against them.
        /// </summary>
        private const string SQlQuery = @"DECLARE @CurrentTaskVersion nvarchar(12)
SET @CurrentTaskVersion = (
	SELECT Version
		FROM Inv_Client_Task_Servers
		WHERE _ResourceGuid = (Select Value from [ServerSettingGuids] where [Name]='NSResourceGuid')
	)

DECLARE @CurrentTaskBuild int
SET @CurrentTaskBuild = (
	SELECT Build
		FROM Inv_Client_Task_Servers
		WHERE _ResourceGuid = (Select Value from [ServerSettingGuids] where [Name]='NSResourceGuid')
	)

SELECT COUNT(*)
	FROM vActiveTaskServiceComputers atsc
		JOIN Inv_Client_Task_Servers cts on cts.ClientTaskServerGuid = atsc.ResourceGuid
	WHERE (cts.Version <> @CurrentTaskVersion) AND (cts.Build <> @CurrentTaskBuild)";
        private const string detailsSQlQuery = @"DECLARE @CurrentTaskVersion nvarchar(12)
SET @CurrentTaskVersion = (
	SELECT Version
		FROM Inv_Client_Task_Servers
		WHERE _ResourceGuid = (Select Value from [ServerSettingGuids] where [Name]='NSResourceGuid')
	)

DECLARE @CurrentTaskBuild int
SET @CurrentTaskBuild = (
	SELECT Build
		FROM Inv_Client_Task_Servers
		WHERE _ResourceGuid = (Select Value from [ServerSettingGuids] where [Name]='NSResourceGuid')
	)

SELECT vci.Name
, cts.Version
, cts.Build
	FROM vActiveTaskServiceComputers atsc
		JOIN Inv_Client_Task_Servers cts on cts.ClientTaskServerGuid = atsc.ResourceGuid
		JOIN vRM_Computer_Item vci on vci.Guid = atsc.ResourceGuid
	WHERE (cts.Version <> @CurrentTaskVersion) AND (cts.Build <> @CurrentTaskBuild)";

        private long resultCount = 0;

        public cTestTaskServerVersion()
        {
            setKB("");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            setConsoleLinkItemGuid(new Guid("d4b4242d-3995-433b-875a-be100a6f976c"));
            category = eTestCategory.TASK;
        }

        internal override cAutoDiagnostic runTest()
		{
			try
			{
				openSQLConnection();
				command.CommandText = SQlQuery;
				reader = command.ExecuteReader();
				// Handle all result columns in the result
				while (reader.Read())
				{
					// COUNT(*) yields one row, so the loop runs once and resultCount holds that
					// count. Converting through a string turns the int column into a long.
					resultCount = long.Parse(reader[0].ToString());
				}

				cleanUpSQLConnection();

                // Any count above zero needs attention: 3 out-of-date servers give Verify and "Out
                // of date task servers: 3", while 0 gives Information. {0:n0} adds group
                // separators, so 1234 prints as "1,234" in a culture that uses commas.
                errorLevel = (resultCount > 0) ? eAutoErrorLevel.Verify : eAutoErrorLevel.Information;
			    testResults = string.Format("Out of date task servers: {0:n0}", resultCount);                
			}
			catch (Exception testException)
			{
				errorLevel = eAutoErrorLevel.eTestException;
				testResults = string.Format("Unable to complete this test: \"{0}\" {1}", ToString(), testException.Message);
			}

			return this;
		}
    }
}
