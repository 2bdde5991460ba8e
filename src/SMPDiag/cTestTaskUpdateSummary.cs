/*
 * Reports whether runs of one fixed task item have failed, using the level and text computed by
 * the SQL itself. The constructor registers the queries, the KB reference, a console link to the
 * same item GUID the queries use, and the TASK category. runTest reads the first returned row and
 * copies its ErrorLevel and Summary onto the result. An exception becomes an eTestException result
 * instead.
 */
using System;
using System.Windows.Forms;

namespace SMPDiag
{
	class cTestTaskUpdateSummary : cAutoDiagnostic
	{
		#region SQL Statements
		/// <summary>
		/// Counts task instances of any version of the fixed item whose status is 3. ErrorLevel is
		/// 1 when that count is at least 1 and 2 otherwise. The query returns one row with matching
		/// Summary text.
		/// </summary>
		const string SQlQuery =
@"DECLARE @SummaryUpdateFailures INT
DECLARE @ErrorLevel INT


SET @SummaryUpdateFailures =
	(
	SELECT COUNT(*)
		FROM ItemVersions iv
			JOIN TaskInstances ti on ti.TaskVersionGuid = iv.VersionGuid
			JOIN TaskInstanceStatus tis ON tis.TaskInstanceGuid = ti.TaskInstanceGuid
		WHERE iv.ItemGuid = '386a39ce-b397-412f-8daf-bc97ba4b19b9'
			AND tis.InstanceStatus = 3 --3 = Failed
	)

SET @ErrorLevel =
	(
	SELECT
		CASE
			WHEN
			(@SummaryUpdateFailures >= 1)
				THEN '1'
			ELSE '2'
		END
	)

SELECT
	'Summary'=
		CASE
			WHEN @ErrorLevel = 2
				THEN 'Update Task Summary executions are successful'
			WHEN @ErrorLevel = 1 OR @ErrorLevel = 0
				THEN 'Update Task Summary executions have failures'
			ELSE 'Could not verify Update Task Summary executions'
		END
	,'ErrorLevel'=
		@ErrorLevel";

		/// <summary>
		/// Lists each failed run of the same item, with its name, start time and end time, newest
		/// end time first.
		/// </summary>
		const string detailsSQlQuery =
@"DECLARE @SummaryUpdateFailures INT
DECLARE @ErrorLevel INT


SET @SummaryUpdateFailures =
	(
	SELECT COUNT(*)
		FROM ItemVersions iv
			JOIN TaskInstances ti on ti.TaskVersionGuid = iv.VersionGuid
			JOIN TaskInstanceStatus tis ON tis.TaskInstanceGuid = ti.TaskInstanceGuid
		WHERE iv.ItemGuid = '386a39ce-b397-412f-8daf-bc97ba4b19b9'
			AND tis.InstanceStatus = 3 --3 = Failed
	)

SET @ErrorLevel =
	(
	SELECT
		CASE
			WHEN
			(@SummaryUpdateFailures >= 1)
				THEN '1'
			ELSE '2'
		END
	)

SELECT
	 tis.Name
	,tis.StartTime
	,tirs.EndTime
	,'Failed' AS 'Status'
	FROM ItemVersions iv
		JOIN TaskInstances ti ON ti.TaskVersionGuid = iv.VersionGuid
		JOIN TaskInstanceResultSummaries tirs ON tirs.TaskInstanceGuid = ti.TaskInstanceGuid
		JOIN TaskInstanceSummaries tis ON tis.TaskInstanceGuid = ti.TaskInstanceGuid
	WHERE iv.ItemGuid = '386a39ce-b397-412f-8daf-bc97ba4b19b9'
		AND tirs.InstanceStatus = '3'
	ORDER BY tirs.EndTime DESC";
		#endregion

		public cTestTaskUpdateSummary()
		{
			setKB("HOWTO21651");
			setAdditionalTestInfo(@"The 'Update Summary Data' task runs daily and updates the Task data class tables used summaries as well as hierarchy replication. This test checks if there have been failures in task run history for this task.");
			this.baseSQlQuery = SQlQuery;
			this.baseDetailsSQlQuery = detailsSQlQuery;
			// Points the console link at the same item GUID the queries filter on.
			this.setConsoleLinkItemGuid(new Guid("386a39ce-b397-412f-8daf-bc97ba4b19b9"));
			this.category = eTestCategory.TASK;
		}

		internal override cAutoDiagnostic runTest()
		{
			try
			{
				openSQLConnection();
				this.command.CommandText = SQlQuery;
				this.reader = command.ExecuteReader();

				while (this.reader.Read())
				{
					// The SQL's integer level is cast directly to eAutoErrorLevel. A query result
					// of 2 becomes enum value 2, so the SQL values must stay aligned with the
					// enum.
					this.errorLevel = (eAutoErrorLevel)Int32.Parse(this.reader["errorLevel"].ToString());
					this.testResults = this.reader["summary"].ToString();
					// Only the first row is used. The query yields a single row anyway.
					break;
				}
				cleanUpSQLConnection();

			}
			catch (Exception Err)
			{
				this.errorLevel = eAutoErrorLevel.eTestException;
				this.testResults = String.Format(@"Unable to complete this test: ""{0}"" {1}", this.ToString(), Err.Message);
			}

			return this;
		}
	}
}
