/*
 * Compares the number of Client task instances with status 1 or 4 (Running or Stop Requested in
 * the details) against the number of computer resources, and grades the ratio. The constructor
 * registers the summary and detail SQL with the base class. runTest executes the summary batch and
 * copies its single row's errorLevel and Summary into the result fields. The details batch lists
 * each such instance with its device, task name, start time and status.
 */
using System;
using System.Linq;

namespace SMPDiag
{
    ///****************************************************************************
    /// This test reports on running Client tasks.  The error level is determined
    /// via simple comparison of the number of client computers to the number of
    /// running Client tasks.
    /// 
    /// Description - This test reports on running Client tasks.
    /// Suite - Task
    ///
    ///****************************************************************************/
    class cTestTaskRunningClient : cAutoDiagnostic
    {
        private const string SQlQuery =
            @"IF @isParent=1 BEGIN (SELECT 'summary' = 'Task Running Client Tasks test skipped, this is a Parent Server', 'errorLevel' = 3) RETURN END
DECLARE @errorLevel INT
DECLARE @runningCount FLOAT
DECLARE @clientCount FLOAT

SET @clientCount =
(
	SELECT COUNT(DISTINCT vcr.Guid)
		FROM vComputerResource vcr
)

SET @runningCount =
(
	SELECT COUNT (*)
		from [TaskInstances] ti  
			left outer join [TaskInstancesStarted] s on s.[TaskInstanceGuid] = ti.[TaskInstanceGuid]  
			left outer join [TaskInstanceStatus] tis on tis.[TaskInstanceGuid] = ti.[TaskInstanceGuid]  
			left outer join [TaskInstanceResults] tir on tir.[TaskInstanceGuid] = ti.[TaskInstanceGuid]  
			left outer join [TaskInstanceExecutionInfo] tiei on tiei.[TaskInstanceGuid] = ti.[TaskInstanceGuid]
			LEFT OUTER JOIN vRM_Computer_Item vci ON vci.Guid = ti.ResourceGuid
	WHERE (tis.InstanceStatus = 1 OR tis.InstanceStatus = 4)
		AND ti.InstanceType = 1 --Client Task
)

SET @errorLevel =
(
	CASE
		WHEN (@runningCount/@clientCount) <= 1
			THEN 2
		WHEN (@runningCount/@clientCount) > 1 AND (@runningCount/@clientCount) < 2
			THEN 1
		ELSE 0
	END
)

SELECT
	 'Summary' = 'Currently running Client tasks: ' + CAST(@runningCount AS VARCHAR)
	,'errorLevel' = @errorLevel";

        /// <summary>
        /// Joins ItemVersions and Item with inner joins, so instances whose task version has no
        /// item are left out here but still counted by the summary. Missing device names and purged
        /// start times are replaced by placeholder text.
        /// </summary>
        private const string detailsSQlQuery =
            @"SELECT 
'Target Device' = coalesce (vci.Name, '[Could not retrieve]')
,'InstanceType' = 
	case ti.[InstanceType]
		when 0 then 'Server Task'
		else 'Client Task'
	end
,'Task Name' = coalesce(i.Name, '[Data not available]')
,'Start Time' = coalesce (CAST(s.StartTime AS VARCHAR), '[Data has been Purged]')
,'Status' =
	CASE CAST(tis.[InstanceStatus] AS varchar)
		WHEN '1' THEN 'Running'
		WHEN '2' THEN 'Completed'
		WHEN '3' THEN 'Failed'
		WHEN '4' THEN 'Stop Requested'
	END
,'Console URL' = 'http://localhost/Altiris/console/?mainUrl=%2faltiris%2fconsole%2fItemPage.aspx%3fItemGuid%3d' + CAST(i.Guid AS VARCHAR(36))
	from [TaskInstances] ti  
		left outer join [TaskInstancesStarted] s on s.[TaskInstanceGuid] = ti.[TaskInstanceGuid]  
		left outer join [TaskInstanceStatus] tis on tis.[TaskInstanceGuid] = ti.[TaskInstanceGuid]  
		left outer join [TaskInstanceResults] tir on tir.[TaskInstanceGuid] = ti.[TaskInstanceGuid]  
		--left outer join [TaskInstanceExecutionInfo] tiei on tiei.[TaskInstanceGuid] = ti.[TaskInstanceGuid]
		LEFT OUTER JOIN vRM_Computer_Item vci ON vci.Guid = ti.ResourceGuid
		JOIN ItemVersions iv ON iv.VersionGuid = ti.TaskVersionGuid
		JOIN Item i ON i.Guid = iv.ItemGuid
	WHERE (tis.InstanceStatus = 1 OR tis.InstanceStatus = 4)
		AND ti.InstanceType = 1 --Client Task
	ORDER BY [InstanceType] DESC, [Target Device] DESC, [Start Time] DESC";

        /// <summary>
        /// This test reports on running Client tasks.  The error level is determined
        /// via simple comparison of the number of client computers to the number of
        /// running Client tasks.
        /// 
        /// Description - This test reports on running Client tasks.
        /// Suite - Task
        ///
        /// </summary>
        public cTestTaskRunningClient()
        {
            setKB("");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.TASK;

        }
        /// <summary>
        /// Runs the summary batch, keeps its first row and returns this instance for the caller to
        /// read.
        /// </summary>
        internal override cAutoDiagnostic runTest()
        {
            try
            {
                openSQLConnection();
                command.CommandText = SQlQuery;
                reader = command.ExecuteReader();
                // The batch ends in one SELECT, or in the parent-server SELECT before RETURN, so
                // one read is enough.
                while (reader.Read())
                {
                    // The SQL values 0 to 3 are cast to eAutoErrorLevel without any range check.
                    errorLevel = (eAutoErrorLevel)int.Parse(reader["errorLevel"].ToString());
                    testResults = reader["summary"].ToString();
                    break;
                }
                cleanUpSQLConnection();
            }
            catch (Exception e)
            {
                // A failure while connecting, executing or parsing is reported as a test
                // exception, together with the test's name and the exception message.
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = String.Format("Unable to complete this test: \"{0}\" {1}", this.ToString(),
                    e.Message);
            }

            return this;
        }
    }
}
