/*
 * Counts client agents, picked by agent name in the SQL, whose version is below the version
 * recorded for the matching product, and turns the single summary row into the test's grade and
 * text. The grade comes straight from the SQL: 2 when the product is not installed or no agent is
 * behind, 1 when at least one is. The details query repeats the same logic but lists each
 * out-of-date client with its version, plus a marker row showing the current version.
 */
using System;

namespace SMPDiag
{
    class cTestDSAgentVersions : cAutoDiagnostic
    {
		private const string SQlQuery = @"DECLARE @errorLevel INT
DECLARE @OutOfDateAgents INT
DECLARE @DSVersions TABLE
						([Resource GUID] uniqueidentifier
						,[Agent Name] nvarchar(50)
						,[Version] nvarchar(20)
						,[Class GUID] uniqueidentifier)
DECLARE @CurrentDSVersion nvarchar(20)

--Puts all Deployment Plug-in info into a table
INSERT INTO @DSVersions([Resource GUID],[Agent Name],[Version],[Class GUID])
SELECT
	 aca._ResourceGuid
	,aca.[Agent Name]
	,aca.[Product Version]
	,aca.[Agent Class Guid]
		FROM Inv_AeX_AC_Client_Agent aca
		WHERE aca.[Agent Name] = 'Deployment Solution Plug-in'

--Sets variable to current version of -1 if not installed
SET @CurrentDSVersion = ISNULL((
	SELECT CAST(vp.State AS XML).value('(item/msiVersion)[1]','varchar(10)')
		FROM vProduct vp
			WHERE vp.Name ='Deployment'),'-1'
	)

--Sets count of clients below @CurrentDSVersion
SET @OutOfDateAgents = (
	SELECT COUNT (*)
		FROM @DSVersions dsv
			JOIN vRM_Computer_Item vci ON vci.Guid = dsv.[Resource GUID]
		WHERE CAST ('/' + dsv.Version + '.0/' AS hierarchyid) < CAST ('/' + @CurrentDSVersion + '/' AS hierarchyid)
	)

--Sets errorLevel based on returned info
SET @errorLevel = (
	CASE
		WHEN @CurrentDSVersion = '-1'
			THEN '2'
		WHEN @OutOfDateAgents = 0
			THEN '2'
		WHEN @OutOfDateAgents > 0
			THEN '1'
	END
	)

SELECT
	 'summary' = (
		CASE
			WHEN @CurrentDSVersion = '-1'
				THEN 'Deployment Solution Not Installed'
			ELSE 'Out of date Deployment Plug-ins: ' + CAST(@OutOfDateAgents AS varchar)
		END
		)
	,'errorLevel' = @errorLevel";

		/// <summary>
		/// Only agent rows joined to a computer item are listed or counted, so agent records whose
		/// resource is not in vRM_Computer_Item are left out of both queries. The UNION also drops
		/// exact duplicate name and version pairs.
		/// </summary>
		private const string detailsSQlQuery = @"DECLARE @errorLevel INT
DECLARE @OutOfDateAgents INT
DECLARE @DSVersions TABLE
						([Resource GUID] uniqueidentifier
						,[Agent Name] nvarchar(50)
						,[Version] nvarchar(20)
						,[Class GUID] uniqueidentifier)
DECLARE @CurrentDSVersion nvarchar(20)

--Puts all Deployment Plug-in info into a table
INSERT INTO @DSVersions([Resource GUID],[Agent Name],[Version],[Class GUID])
SELECT
	 aca._ResourceGuid
	,aca.[Agent Name]
	,aca.[Product Version]
	,aca.[Agent Class Guid]
		FROM Inv_AeX_AC_Client_Agent aca
		WHERE aca.[Agent Name] = 'Deployment Solution Plug-in'

--Sets variable to current version of -1 if not installed
SET @CurrentDSVersion = ISNULL((
	SELECT CAST(vp.State AS XML).value('(item/msiVersion)[1]','varchar(10)')
		FROM vProduct vp
			WHERE vp.Name ='Deployment'),'-1'
	)

--Sets count of clients below @CurrentDSVersion
SET @OutOfDateAgents = (
	SELECT COUNT (*)
		FROM @DSVersions dsv
			JOIN vRM_Computer_Item vci ON vci.Guid = dsv.[Resource GUID]
		WHERE CAST ('/' + dsv.Version + '.0/' AS hierarchyid) < CAST ('/' + @CurrentDSVersion + '/' AS hierarchyid)
	)

--Sets errorLevel based on returned info
SET @errorLevel = (
	CASE
		WHEN @CurrentDSVersion = '-1'
			THEN '2'
		WHEN @OutOfDateAgents = 0
			THEN '2'
		WHEN @OutOfDateAgents > 0
			THEN '1'
	END
	)

IF (@CurrentDSVersion = '-1')
	SELECT 'Deployment Solution Not Installed'
ELSE
	SELECT
		 'Client Name' = vci.Name
		,'DS Task Handler Version' = dsv.Version 
		FROM @DSVersions dsv
			JOIN vRM_Computer_Item vci ON vci.Guid = dsv.[Resource GUID]
		WHERE CAST ('/' + dsv.Version + '.0/' AS hierarchyid) < CAST ('/' + @CurrentDSVersion + '/' AS hierarchyid)
		
	UNION

	SELECT
		 '**Current Deployment Plug-in Version**'
		,@CurrentDSVersion";

        public cTestDSAgentVersions()
        {
            setKB("");
			baseSQlQuery = SQlQuery;
			baseDetailsSQlQuery = detailsSQlQuery;
			setConsoleLinkItemGuid(new Guid("ecb0314c-287b-4499-928e-d3a683465e15"));
			category = eTestCategory.DS;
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
					// The SQL's 1 or 2 is cast directly to eAutoErrorLevel, so those numbers must
					// stay in step with the enum's underlying values.
					base.errorLevel = (eAutoErrorLevel)int.Parse(reader["errorLevel"].ToString());
					base.testResults = reader["summary"].ToString();
					// The summary query always yields exactly one row; break stops after the first
					// one regardless.
					break;
				}

				cleanUpSQLConnection();
			}
			catch (Exception ex)
			{
				errorLevel = eAutoErrorLevel.eTestException;
				testResults = string.Format("Unable to complete this test: \"{0}\" {1}", ToString(), ex.Message);
			}

			return this;
		}
    }
}
