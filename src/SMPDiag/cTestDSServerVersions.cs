/*
 * Checks whether the Deployment Task Server Handlers agent on each site server is older than the
 * copy on the notification server's own resource. The summary query copies matching agent
 * inventory rows into a table variable and takes the version on the row whose resource GUID equals
 * the NSResourceGuid setting. It then counts rows, joined to computer items, whose version is
 * lower, and returns one row holding a summary text and an integer errorLevel. runTest runs only
 * that summary query and maps the row onto errorLevel and testResults. The details query is handed
 * to the base class through baseDetailsSQlQuery.
 */
using System;
using System.Windows.Forms;

namespace SMPDiag
{
	class cTestDSServerVersions : cAutoDiagnostic
	{
		#region SQL Statements
		/// <summary>
		/// Wrapping a version in slashes and casting it to hierarchyid compares dotted versions
		/// part by part as numbers, so '/8.1.5/' sorts below '/8.1.10/', which a plain string
		/// compare would get wrong. errorLevel is 1 when the NS has no version or any server is
		/// older, and 2 when none is. The CASE tests NULL first because a NULL version makes every
		/// comparison unknown, which leaves the count at 0.
		/// </summary>
		const string SQlQuery =
@"DECLARE @errorLevel INT
DECLARE @OutOfDateServers INT
DECLARE @DSVersions TABLE
						([Resource GUID] uniqueidentifier
						,[Agent Name] nvarchar(50)
						,[Version] nvarchar(20)
						,[Class GUID] uniqueidentifier)

INSERT INTO @DSVersions([Resource GUID],[Agent Name],[Version],[Class GUID])
SELECT
	 aca._ResourceGuid
	,aca.[Agent Name]
	,aca.[Product Version]
	,aca.[Agent Class Guid]
		FROM Inv_AeX_AC_Client_Agent aca
		WHERE aca.[Agent Name] = 'Deployment Task Server Handlers'

DECLARE @CurrentDSVersion nvarchar(20)
SET @CurrentDSVersion = (
	SELECT Version
		FROM @DSVersions dsv
		WHERE dsv.[Resource GUID] = (Select Value from [ServerSettingGuids] where [Name]='NSResourceGuid')
	)
	
SET @OutOfDateServers = (
	SELECT COUNT (*)
		FROM @DSVersions dsv
			JOIN vRM_Computer_Item vci ON vci.Guid = dsv.[Resource GUID]
		WHERE CAST ('/' + dsv.Version + '/' AS hierarchyid) < CAST ('/' + @CurrentDSVersion + '/' AS hierarchyid)
	)

SET @errorLevel = (
	CASE
		WHEN @CurrentDSVersion IS NULL
			THEN '1'
		WHEN @OutOfDateServers = 0
			THEN '2'
		WHEN @OutOfDateServers > 0
			THEN '1'
	END
	)

SELECT
	 'summary' = (
		CASE
			WHEN (@CurrentDSVersion IS NULL)
				THEN 'No Deployment Site Services on NS'
			ELSE 'Out of date Deployment Site Servers: ' + CAST(@OutOfDateServers AS varchar)
		END
		)
	,'errorLevel' = @errorLevel";

		/// <summary>
		/// Repeats the same setup but returns rows: one row per out-of-date server with its name
		/// and version, plus a marker row carrying the NS version. When the NS has no version, it
		/// returns a single message row instead.
		/// </summary>
		const string detailsSQlQuery =
@"DECLARE @errorLevel INT
DECLARE @OutOfDateServers INT
DECLARE @DSVersions TABLE
						([Resource GUID] uniqueidentifier
						,[Agent Name] nvarchar(50)
						,[Version] nvarchar(20)
						,[Class GUID] uniqueidentifier)

INSERT INTO @DSVersions([Resource GUID],[Agent Name],[Version],[Class GUID])
SELECT
	 aca._ResourceGuid
	,aca.[Agent Name]
	,aca.[Product Version]
	,aca.[Agent Class Guid]
		FROM Inv_AeX_AC_Client_Agent aca
		WHERE aca.[Agent Name] = 'Deployment Task Server Handlers'

DECLARE @CurrentDSVersion nvarchar(20)
SET @CurrentDSVersion = (
	SELECT Version
		FROM @DSVersions dsv
		WHERE dsv.[Resource GUID] = (Select Value from [ServerSettingGuids] where [Name]='NSResourceGuid')
	)
	
SET @OutOfDateServers = (
	SELECT COUNT (*)
		FROM @DSVersions dsv
			JOIN vRM_Computer_Item vci ON vci.Guid = dsv.[Resource GUID]
		WHERE CAST ('/' + dsv.Version + '/' AS hierarchyid) < CAST ('/' + @CurrentDSVersion + '/' AS hierarchyid)
	)

SET @errorLevel = (
	CASE
		WHEN @OutOfDateServers = 0
			THEN '2'
		WHEN @OutOfDateServers > 0
			THEN '1'
		WHEN @CurrentDSVersion = NULL
			THEN '1'
	END
    )

IF (@CurrentDSVersion IS NULL)
	SELECT
	'No Deployment Site Services on NS'
ELSE
	SELECT
		 'Server Name' = vci.Name
		,'DS Task Handler Version' = dsv.Version 
		FROM @DSVersions dsv
			JOIN vRM_Computer_Item vci ON vci.Guid = dsv.[Resource GUID]
		WHERE CAST ('/' + dsv.Version + '/' AS hierarchyid) < CAST ('/' + @CurrentDSVersion + '/' AS hierarchyid)
		
	UNION
		
	SELECT
		 '**Current Version on NS**'
		,ISNULL(@CurrentDSVersion,'None')";
		#endregion

		public cTestDSServerVersions()
		{
			setKB("");
			this.baseSQlQuery = SQlQuery;
			this.baseDetailsSQlQuery = detailsSQlQuery;
			this.setConsoleLinkItemGuid(new Guid("ecb0314c-287b-4499-928e-d3a683465e15"));
			this.category = eTestCategory.DS;
		}

		/// <summary>
		/// Runs the summary query itself and leaves the details query to the base class.
		/// </summary>
		internal override cAutoDiagnostic runTest()
		{
			try
			{
				openSQLConnection();
				this.command.CommandText = SQlQuery;
				this.reader = command.ExecuteReader();

				// Only the first row is used. A SELECT with no FROM always yields exactly one row,
				// so the break just makes that explicit.
				while (this.reader.Read())
				{
					// The 1 or 2 from the SQL CASE is cast straight to eAutoErrorLevel, so the SQL
					// numbers must stay in step with the enum values.
					this.errorLevel = (eAutoErrorLevel)Int32.Parse(this.reader["errorLevel"].ToString());
					this.testResults = this.reader["summary"].ToString();
					break;
				}
				cleanUpSQLConnection();

			}
			catch (Exception Err)
			{
				// An exception from the connection, the query or the parse replaces the result
				// with eTestException and a message naming the test.
				this.errorLevel = eAutoErrorLevel.eTestException;
				this.testResults = String.Format(@"Unable to complete this test: ""{0}"" {1}", this.ToString(), Err.Message);
			}

			return this;
		}
	}
}
