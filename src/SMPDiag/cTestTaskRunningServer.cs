/*
 * Counts server tasks that are running or stop-requested and grades that count, skipping the check
 * on a parent server. The summary query computes both the count and the error level in SQL and
 * returns one row of summary text and errorLevel. runTest casts and copies that row. The details
 * query lists the individual task instances with name, start time, status and a console link.
 */
using System;
using System.Data.SqlClient;
using System.Management;
using System.Windows.Forms;

namespace SMPDiag
{
	class cTestTaskRunningServer : cAutoDiagnostic
	{
		private const string SQlQuery =		 "IF @isParent=1 BEGIN (SELECT 'summary' = 'Task Running Server Tasks test skipped, this is a Parent Server', 'errorLevel' = 3) RETURN END" +
											"\r\nDECLARE @errorLevel INT" +
											"\r\nDECLARE @runningCount INT" +
											"\r\n" +
											"\r\nSET @runningCount =" +
											"\r\n(" +
											"\r\n	SELECT COUNT (*)" +
											"\r\n		from [TaskInstances] ti  " +
											"\r\n			left outer join [TaskInstancesStarted] s on s.[TaskInstanceGuid] = ti.[TaskInstanceGuid]  " +
											"\r\n			left outer join [TaskInstanceStatus] tis on tis.[TaskInstanceGuid] = ti.[TaskInstanceGuid]  " +
											"\r\n			left outer join [TaskInstanceResults] tir on tir.[TaskInstanceGuid] = ti.[TaskInstanceGuid]  " +
											"\r\n			left outer join [TaskInstanceExecutionInfo] tiei on tiei.[TaskInstanceGuid] = ti.[TaskInstanceGuid]" +
											"\r\n			LEFT OUTER JOIN vRM_Computer_Item vci ON vci.Guid = ti.ResourceGuid" +
											"\r\n	WHERE (tis.InstanceStatus = 1 OR tis.InstanceStatus = 4)" +
											"\r\n		AND ti.InstanceType = 0 --Server Task" +
											"\r\n)" +
											"\r\n" +
											"\r\nSET @errorLevel =" +
											"\r\n(" +
											"\r\n	CASE" +
											"\r\n		WHEN @runningCount <= 25" +
											"\r\n			THEN 2" +
											"\r\n		WHEN @runningCount > 25 AND @runningCount < 50" +
											"\r\n			THEN 1" +
											"\r\n		ELSE 0" +
											"\r\n	END" +
											"\r\n)" +
											"\r\n" +
											"\r\nSELECT" +
											"\r\n	 'Summary' = 'Currently running Server tasks: ' + CAST(@runningCount AS VARCHAR)" +
											"\r\n	,'errorLevel' = @errorLevel";

		/// <summary>
		/// Inner joins to ItemVersions and Item keep only instances whose task version resolves to
		/// an item, so the list can be shorter than the count. Start time and name fall back to
		/// placeholder text when they are NULL. The filter keeps only InstanceType 0, so the type
		/// column always reads Server Task.
		/// </summary>
		private const string detailsSQlQuery =	"SELECT " +
										"\r\n'InstanceType' = " +
											"\r\n	case ti.[InstanceType]" +
											"\r\n		when 0 then 'Server Task'" +
											"\r\n		else 'Client Task'" +
											"\r\n	end" +
										"\r\n,'Task Name' = coalesce(i.Name, '[Data not available]')" +
										"\r\n,'Start Time' = coalesce (CAST(s.StartTime AS VARCHAR), '[Data has been Purged]')" +
										"\r\n,'Status' =" +
											"\r\n	CASE CAST(tis.[InstanceStatus] AS varchar)" +
											"\r\n		WHEN '1' THEN 'Running'" +
											"\r\n		WHEN '2' THEN 'Completed'" +
											"\r\n		WHEN '3' THEN 'Failed'" +
											"\r\n		WHEN '4' THEN 'Stop Requested'" +
											"\r\n	END" +
										"\r\n,'Console URL' = 'http://localhost/Altiris/console/?mainUrl=%2faltiris%2fconsole%2fItemPage.aspx%3fItemGuid%3d' + CAST(i.Guid AS VARCHAR(36))" +
										"\r\n	from [TaskInstances] ti  " +
											"\r\n		left outer join [TaskInstancesStarted] s on s.[TaskInstanceGuid] = ti.[TaskInstanceGuid]  " +
											"\r\n		left outer join [TaskInstanceStatus] tis on tis.[TaskInstanceGuid] = ti.[TaskInstanceGuid]  " +
											"\r\n		left outer join [TaskInstanceResults] tir on tir.[TaskInstanceGuid] = ti.[TaskInstanceGuid]  " +
											"\r\n		--left outer join [TaskInstanceExecutionInfo] tiei on tiei.[TaskInstanceGuid] = ti.[TaskInstanceGuid]" +
											"\r\n		LEFT OUTER JOIN vRM_Computer_Item vci ON vci.Guid = ti.ResourceGuid" +
											"\r\n		JOIN ItemVersions iv ON iv.VersionGuid = ti.TaskVersionGuid" +
											"\r\n		JOIN Item i ON i.Guid = iv.ItemGuid" +
										"\r\n	WHERE (tis.InstanceStatus = 1 OR tis.InstanceStatus = 4)" +
											"\r\n		AND ti.InstanceType = 0 --Client Task" +
										"\r\n	ORDER BY [InstanceType] DESC, [Start Time] DESC";
		
		public cTestTaskRunningServer()
		{
			setKB(@"HOWTO54534");
			baseSQlQuery = SQlQuery;
			baseDetailsSQlQuery = detailsSQlQuery;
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
					// The errorLevel integer from SQL, 0 to 3, is cast directly to
					// eAutoErrorLevel, so these numbers must stay aligned with the enum.
					errorLevel = (eAutoErrorLevel)int.Parse(reader["errorLevel"].ToString());
					testResults = reader["summary"].ToString();
					// Only the first row is read, and each path of the batch returns a single row.
					break;
				}
				cleanUpSQLConnection();
			}
			catch (Exception e)
			{
				// A failed query or a non-numeric errorLevel ends here, with the exception message
				// folded into testResults.
				errorLevel = eAutoErrorLevel.eTestException;
				testResults = string.Format("Unable to complete this test: \"{0}\" {1}", ToString(), e.Message);
			}
			return this;
		}
	}
}
