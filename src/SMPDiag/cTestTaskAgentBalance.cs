/*
 * Flags Task Servers whose share of managed Task Agents strays more than 10 percentage points from
 * an even split among the Task Servers other than the NS. The constructor hands the summary and
 * detail SQL to the base class and sets the category. runTest runs the summary SQL through the
 * inherited connection, command and reader fields, then copies the first returned row's errorLevel
 * and Summary into the result fields. The details query lists each outlying server with its
 * percentage, plus one row giving the ideal percentage or the reason none applies.
 */
using System;
using System.Linq;

namespace SMPDiag
{
    ///****************************************************************************
    /// This test will detect agents that are imbalanced among task servers.  This
    /// test will not include Task Agents on the NS in its calculations and will
    /// report on Task Servers which deviate from the target percentage by greater
    /// than 10%.
    ///
    /// Description - This test will detect agents that are imbalanced among task servers.
    /// Suite - Task Server
    ///
    ///****************************************************************************/
    class cTestTaskAgentBalance : cAutoDiagnostic
    {
        /// <summary>
        /// The ideal share is 100 divided by the number of active Task Servers other than the NS.
        /// Each server's share is taken against all managed agents, including those on the NS, and
        /// the server counts as unbalanced when that share is more than 10 points above or below
        /// the ideal. Example: 4 servers give an ideal of 25, so with 200 agents a server holding
        /// 80 (40%) or 20 (10%) is counted, but one holding 40 (20%) is not. When the NS is the
        /// only Task Server the ideal is -2, the first block still runs, and its joins leave no
        /// servers, so the count is 0 and errorLevel is 2.
        /// </summary>
        private const string SQlQuery =
            @"--IF @isParent=1 BEGIN (SELECT 'summary' = 'Task Agent Balance test skipped, this is a Parent Server', 'errorLevel' = 3) RETURN END

--Get the Resource Guid for the NS (Used in checking NS for Task later on)
DECLARE @NSGuid uniqueidentifier
SET @NSGuid = (
	SELECT [Value]
		FROM [ServerSettingGuids]
		WHERE [Name]='NSResourceGuid'
	)

--Get True/False, is the NS a Task Server?
DECLARE @NSisTS bit
SET @NSisTS = (
	CASE
		WHEN (
			SELECT COUNT (DISTINCT atsc.ResourceGuid)
				FROM vActiveTaskServiceComputers atsc
				WHERE atsc.ResourceGuid = @NSGuid) = 1
			THEN 1
		ELSE 0
	END
	)
	
--Additional string, added in output if the NS is a Task Server
DECLARE @PlusNS nvarchar(23)
SET @PlusNS = (
	CASE
		WHEN @NSisTS = 1
			THEN ' (excluding Task on NS)'
		ELSE ''
	END
	)

--Count of Task Agents, filtered on non-Deleted and currently IsManaged
DECLARE @RawAgentCount float
SET @RawAgentCount = (
	SELECT COUNT(ctr._ResourceGuid)
		FROM Inv_Client_Task_Resources ctr
		JOIN vRM_Computer_Item vci on vci.Guid = ctr._ResourceGuid
			AND vci.IsManaged = 1
			JOIN vComputerResource vcr on vcr.Guid = ctr._ResourceGuid
	)

--Error checking for count of Task Agents if fewer than one Agent. Returns -1 on error.
DECLARE @TaskAgentCount float
SET @TaskAgentCount = (
	CASE
		WHEN @RawAgentCount<=0
			THEN -1
		ELSE @RawAgentCount
	END
		)

--Get count of Task Servers, intentionally excluding the NS
DECLARE @TaskServerCount float
SET @TaskServerCount = (
	SELECT COUNT(distinct atsc.ResourceGuid)
		FROM vActiveTaskServiceComputers atsc
		WHERE atsc.ResourceGuid <> @NSGuid
	)

--Returns 'ideal' percentage of Task Agents to be on each Task Server (not NS). Returns -1 if no Task Servers, -2 if ONLY the NS is Task Server.
DECLARE @TaskServerDivision float
SET @TaskServerDivision =
	(
	CASE
		WHEN @TaskServerCount <= 0
			THEN 
				CASE
					WHEN @NSisTS = 1
						THEN -2
					ELSE -1
				END
		ELSE (
			SELECT (100/@TaskServerCount)
			)
	END
	)

DECLARE @ErrorLevel INT
DECLARE @UnbalancedServers INT
IF (@TaskAgentCount <> -1) AND (@TaskServerDivision <> -1)
BEGIN
	SET @UnbalancedServers = (
		SELECT CAST(COUNT (*) AS varchar) AS [Task Servers with unbalanced load]
			FROM (
				SELECT ctr.ClientTaskServerGuid AS [Task Server Guid], ROUND(100*(CAST(COUNT(ctr._ResourceGuid)AS FLOAT)/@TaskAgentCount), 2) as [Percent managed]
					FROM Inv_Client_Task_Resources ctr
						JOIN vRM_Computer_Item vc on vc.Guid = ctr._ResourceGuid
						AND vc.IsManaged = 1
					JOIN vComputerResource vcr on vcr.Guid = ctr._ResourceGuid
					GROUP BY ctr.ClientTaskServerGuid
					HAVING (ROUND(100*(CAST(COUNT(ctr._ResourceGuid)AS FLOAT)/@TaskAgentCount), 2)) > (@TaskServerDivision +10)
						OR ((ROUND(100*(CAST(COUNT(ctr._ResourceGuid)AS FLOAT)/@TaskAgentCount), 2)) < (@TaskServerDivision -10) AND ctr.ClientTaskServerGuid <> (Select Value from [ServerSettingGuids] where [Name]='NSResourceGuid'))
				)a
				JOIN vRM_Computer_Item vci on vci.Guid = a.[Task Server Guid]
				JOIN vActiveTaskServiceComputers atsc on atsc.ResourceGuid = a.[Task Server Guid]
				WHERE a.[Task Server Guid] <> @NSGuid
	)
	IF (@UnbalancedServers <>0)
	BEGIN
		SET @ErrorLevel = 1
	END
	ELSE IF (@UnbalancedServers = 0)
	BEGIN
		SET @ErrorLevel = 2
	END
	SELECT
		'Summary'= 'Task Servers with unbalanced load : ' + CAST(@UnbalancedServers AS varchar)
		,'errorLevel' = @ErrorLevel
END

IF (@TaskAgentCount = -1)
BEGIN
	SET @ErrorLevel = 1
	SELECT 'Summary' = 'No Task Agents found'
        ,'errorLevel' = @ErrorLevel
END

IF (@TaskServerDivision = -1)
BEGIN
	SET @ErrorLevel = 1
	SELECT 'Summary' = 'No Task Servers found'
        ,'errorLevel' = @ErrorLevel
END";

        /// <summary>
        /// Uses the same setup as the summary batch. It lists each non-NS server outside the band
        /// with its percentage, then unions one row naming the server count and the ideal
        /// percentage, or a note when only the NS runs tasks or when no servers or agents were
        /// found. Its block runs unless both the agent count and the ideal are -1. Its below-band
        /// test does not exclude the NS itself, but the outer WHERE does.
        /// </summary>
        private const string detailsSQlQuery =
            @"
--IF @isParent=1 BEGIN (SELECT 'summary' = 'Task Agent Balance test skipped, this is a Parent Server', 'errorLevel' = 3) RETURN END

--Get the Resource Guid for the NS (Used in checking NS for Task later on)
DECLARE @NSGuid uniqueidentifier
SET @NSGuid = (
	SELECT [Value]
		FROM [ServerSettingGuids]
		WHERE [Name]='NSResourceGuid'
	)

--Get True/False, is the NS a Task Server?
DECLARE @NSisTS bit
SET @NSisTS = (
	CASE
		WHEN (
			SELECT COUNT (DISTINCT atsc.ResourceGuid)
				FROM vActiveTaskServiceComputers atsc
				WHERE atsc.ResourceGuid = @NSGuid) = 1
			THEN 1
		ELSE 0
	END
	)
	
--Additional string, added in output if the NS is a Task Server
DECLARE @PlusNS nvarchar(23)
SET @PlusNS = (
	CASE
		WHEN @NSisTS = 1
			THEN ' (excluding Task on NS)'
		ELSE ''
	END
	)

--Count of Task Agents, filtered on non-Deleted and currently IsManaged
DECLARE @RawAgentCount float
SET @RawAgentCount = (
	SELECT COUNT(ctr._ResourceGuid)
		FROM Inv_Client_Task_Resources ctr
		JOIN vRM_Computer_Item vci on vci.Guid = ctr._ResourceGuid
			AND vci.IsManaged = 1
			JOIN vComputerResource vcr on vcr.Guid = ctr._ResourceGuid
	)

--Error checking for count of Task Agents if fewer than one Agent. Returns -1 on error.
DECLARE @TaskAgentCount float
SET @TaskAgentCount = (
	CASE
		WHEN @RawAgentCount<=0
			THEN -1
		ELSE @RawAgentCount
	END
		)

--Get count of Task Servers, intentionally excluding the NS
DECLARE @TaskServerCount float
SET @TaskServerCount = (
	SELECT COUNT(distinct atsc.ResourceGuid)
		FROM vActiveTaskServiceComputers atsc
		WHERE atsc.ResourceGuid <> @NSGuid
	)

--Returns 'ideal' percentage of Task Agents to be on each Task Server (not NS). Returns -1 if no Task Servers, -2 if ONLY the NS is Task Server.
DECLARE @TaskServerDivision float
SET @TaskServerDivision =
	(
	CASE
		WHEN @TaskServerCount <= 0
			THEN 
				CASE
					WHEN @NSisTS = 1
						THEN -2
					ELSE -1
				END
		ELSE (
			SELECT (100/@TaskServerCount)
			)
	END
	)

IF ((@TaskAgentCount <> -1) OR (@TaskServerDivision <> -1))
BEGIN
	SELECT ISNULL (vci.Name, 'Computer not retrievable') AS [Task Server], CAST(a.[Percent managed]AS varchar) AS [Percentage]
		FROM (
			SELECT ctr.ClientTaskServerGuid AS [Task Server Guid], ROUND(100*(CAST(COUNT(ctr._ResourceGuid)AS FLOAT)/@TaskAgentCount), 2) as [Percent managed]
				FROM Inv_Client_Task_Resources ctr
					JOIN vRM_Computer_Item vc on vc.Guid = ctr._ResourceGuid
						AND vc.IsManaged = 1
					JOIN vComputerResource vcr on vcr.Guid = ctr._ResourceGuid
				GROUP BY ctr.ClientTaskServerGuid
				HAVING (ROUND(100*(CAST(COUNT(ctr._ResourceGuid)AS FLOAT)/@TaskAgentCount), 2)) > (@TaskServerDivision +10)
					OR ((ROUND(100*(CAST(COUNT(ctr._ResourceGuid)AS FLOAT)/@TaskAgentCount), 2)) < (@TaskServerDivision -10))
			)a
			JOIN vRM_Computer_Item vci on vci.Guid = a.[Task Server Guid]
			JOIN vActiveTaskServiceComputers atsc on atsc.ResourceGuid = a.[Task Server Guid]
			WHERE a.[Task Server Guid] <> @NSGuid

	UNION

	SELECT
		 CASE
			WHEN (@TaskServerCount < 1 AND @NSisTS = 1)
				THEN 'Only Task Server is on the NS'
			WHEN (@TaskServerCount =1)
				THEN '** Ideal Percentage for ' + CAST(@taskServerCount AS varchar) + ' Task Server' + @PlusNS + '**'
			WHEN (@TaskServerCount >1)
				THEN '** Ideal Percentage for ' + CAST(@taskServerCount AS varchar) + ' Task Servers' + @PlusNS + '**'
		END
		,CASE
			WHEN (@TaskServerDivision = -2)
				THEN 'Balance not applicable'
			WHEN (@TaskServerDivision = -1)
				THEN '-Invalid: No Task Servers found-'
			WHEN (@TaskAgentCount = -1)
				THEN '-Invalid: No Task Agents found-'
			ELSE CAST(@TaskServerDivision AS VARCHAR)
		END
END";

        /// <summary>
        /// Registers both queries with the base class and files the test under TASK; unlike the
        /// patch tests, it sets no console link item.
        /// </summary>
        public cTestTaskAgentBalance()
        {
            setKB("");
            setAdditionalTestInfo("In interest of performance, Task Agent connections should be more or less distributed among the available Task Servers. This test finds the 'ideal percentage' by distributing all Agents among the Task Servers (except the NS) and indicates when certain Servers deviate from this by a large enough margin. If this deviation is expected due to geography, network configuration, etc, then there is no immediate concern. However, if the deviation is unexpected, investigation might be necessary.");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.TASK;

        }
        /// <summary>
        /// Runs the summary batch and returns this instance, so the caller reads errorLevel and
        /// testResults from it.
        /// </summary>
        internal override cAutoDiagnostic runTest()
        {
            try
            {
                // command and reader are inherited fields that this method reuses after the
                // connection is opened.
                openSQLConnection();
                // Uses the constant directly; it holds the same text that was given to
                // baseSQlQuery.
                command.CommandText = SQlQuery;
                reader = command.ExecuteReader();
                // The break stops after one row, so only the first row of the first result set is
                // read. If agents and servers are both missing, that row is 'No Task Agents
                // found'. If no row comes back, errorLevel and testResults keep their earlier
                // values.
                while (reader.Read())
                {
                    // The SQL values 1 and 2 are cast straight to eAutoErrorLevel with no range
                    // check; a non-numeric value throws and is caught below.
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
