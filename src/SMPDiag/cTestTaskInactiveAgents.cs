/*
 * Reports the share of managed computers with a Task Agent that are neither marked active nor
 * registered in the last seven days. The summary query computes the counts and the level in SQL
 * and returns one row, which runTest copies into errorLevel and testResults. The details query
 * lists the inactive computers themselves.
 */
using System;
using System.Linq;

namespace SMPDiag
{
	class cTestTaskInactiveAgents : cAutoDiagnostic
	{
		private const string SQlQuery = "IF @isParent=1 BEGIN (SELECT 'summary' = 'Task Inactive Agents test skipped, this is a Parent Server', 'errorLevel' = 3) RETURN END\r\n\r\nDECLARE @IsActive FLOAT\r\nDECLARE @IsManaged FLOAT\r\nDECLARE @PercentActive FLOAT\r\nDECLARE @errorLevel INT\r\n\r\nSET @IsActive = (\r\n\tSELECT (CAST(COUNT(DISTINCT ctr._ResourceGuid) as FLOAT))\r\n\t\tFROM Inv_Client_Task_Resources ctr\r\n\t\t\tJOIN vRM_Computer_Item vci on vci.Guid = ctr._ResourceGuid\r\n\t\t\tAND vci.OwnerNSGuid = (select * from vThisNS)\r\n\t\t\tAND vci.IsManaged = 1\r\n\t\t\tJOIN vComputerResource vcr ON vcr.Guid = ctr._ResourceGuid\r\n\t\tWHERE\r\n\t\t\tctr.HasTaskAgent = 1 \r\n\t\t\tAND\r\n\t\t\t\t(ctr.IsActive = 1\r\n\t\t\t\tOR DATEDIFF(DAY,ctr.LastRegistered,GETDATE()) <= 7)\r\n\t)\r\n\r\nSET @IsManaged = (\r\n\tSELECT (CAST( COUNT(DISTINCT vci.Guid) as FLOAT))\r\n\t\tFROM Inv_Client_Task_Resources ctr\r\n\t\t\tJOIN vRM_Computer_Item vci on vci.Guid = ctr._ResourceGuid\r\n\t\t\tAND vci.OwnerNSGuid = (select * from vThisNS)\r\n\t\t\tAND vci.IsManaged = 1\r\n\t\t\tJOIN vComputerResource vcr ON vcr.Guid = ctr._ResourceGuid\r\n\t\tWHERE (ctr.HasTaskAgent = 1)\r\n\t)\r\n\r\nSET @PercentActive = ISNULL(\r\n\t(100*(1.0-(@IsActive/NULLIF(@IsManaged,0))))\r\n\t,0)\r\n\r\nSET @errorLevel = (\r\n\tSELECT\r\n\t\tCASE\r\n\t\t\tWHEN @PercentActive > 25\r\n\t\t\t\tTHEN 0\r\n\t\t\tWHEN @PercentActive > 10\r\n\t\t\t\tTHEN 1\r\n\t\t\tELSE 2\r\n\t\tEND\r\n\t)\r\n\r\nSELECT\r\n\t 'summary' = 'Task agents inactive over 7 days: ' + CAST(CONVERT(DECIMAL(4,1),@PercentActive)AS varchar) + '% (' + CAST((@IsManaged-@IsActive) AS varchar) + '/' + CAST(@IsManaged AS varchar) + ')'\r\n\t,'errorLevel' = @errorLevel";
        /// <summary>
        /// Lists each managed Task Agent computer outside the active set, with its last
        /// registration time and the days since then, most overdue first.
        /// </summary>
        private const string detailsSQlQuery = "SELECT\r\nmanaged.Name AS 'Inactive Agent'\r\n,convert(varchar, managed.LastRegistered, 100) as 'Last Registered'\r\n,DATEDIFF(DAY, managed.LastRegistered, GETDATE()) as 'Days since check-in'\r\n\tFROM(\r\n\t\tSELECT\r\n\t\t vci.Guid\r\n\t\t ,vci.Name\r\n\t\t ,ctr.LastRegistered--(CAST( COUNT(DISTINCT vci.Guid) as FLOAT))\r\n\t\t\tFROM Inv_Client_Task_Resources ctr\r\n\t\t\t\tJOIN vRM_Computer_Item vci on vci.Guid = ctr._ResourceGuid\r\n\t\t\t\tAND vci.OwnerNSGuid = (select * from vThisNS)\r\n\t\t\t\tAND vci.IsManaged = 1\r\n\t\t\t\tJOIN vComputerResource vcr ON vcr.Guid = ctr._ResourceGuid\r\n\t\t\tWHERE (ctr.HasTaskAgent = 1)\r\n\t) managed\r\n\tWHERE managed.Guid NOT IN (\t\r\n\t\tSELECT vci.Guid--(CAST(COUNT(DISTINCT ctr._ResourceGuid) as FLOAT))\r\n\t\t\tFROM Inv_Client_Task_Resources ctr\r\n\t\t\t\tJOIN vRM_Computer_Item vci on vci.Guid = ctr._ResourceGuid\r\n\t\t\t\tAND vci.OwnerNSGuid = (select * from vThisNS)\r\n\t\t\t\tAND vci.IsManaged = 1\r\n\t\t\t\tJOIN vComputerResource vcr ON vcr.Guid = ctr._ResourceGuid\r\n\t\t\tWHERE\r\n\t\t\t\tctr.HasTaskAgent = 1 \r\n\t\t\t\tAND\r\n\t\t\t\t\t(ctr.IsActive = 1\r\n\t\t\t\t\tOR DATEDIFF(DAY,ctr.LastRegistered,GETDATE()) <= 7)\r\n\t\t)\r\n\tORDER BY [Days since check-in] DESC";
        public cTestTaskInactiveAgents()
		{
			this.setKB("");
			this.setAdditionalTestInfo("In order for tasks to successfully be sent from the server to the client, the Task Agent (a plugin to the Symantec Management Agent) must register with the server and be recognized as active. This test checks the current number of Task Agents listed as inactive or that have not checked in in seven days against the total number of client computers in the environment that have Task Agents installed.");
			this.baseSQlQuery = SQlQuery;
			this.baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.TASK;
		}

		internal override cAutoDiagnostic runTest()
		{
			try
			{
				this.openSQLConnection();
				command.CommandText = SQlQuery;
				reader = command.ExecuteReader();
				while (reader.Read())
				{
					// The code is cast directly to eAutoErrorLevel, so the query's values 0 to 3
					// must match the enum's numbers. Only the first row is read.
					this.errorLevel = (eAutoErrorLevel)int.Parse(reader["errorLevel"].ToString());
					this.testResults = reader["summary"].ToString();
					break;
				}
				this.cleanUpSQLConnection();
			}
			catch (Exception ex)
			{
				this.errorLevel = eAutoErrorLevel.eTestException;
				this.testResults = "Unable to complete this test: \"" + this.ToString() + "\" " + ex.Message;
			}
			return this;
		}
	}
}
