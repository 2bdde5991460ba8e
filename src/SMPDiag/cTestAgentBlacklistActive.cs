/*
 * Counts computers that are in AgentBlacklist and have sent more than five configuration requests
 * in the past seven days, then maps that count to a severity. runTest runs the summary query
 * through the inherited connection, command and reader members, takes the first row and closes the
 * connection. The constructor hands both queries to the base class.
 */
using System;
using System.Data.SqlClient;
using System.Management;
using System.Windows.Forms;

namespace SMPDiag
{
	class cTestAgentBlacklistActive : cAutoDiagnostic
	{
		/// <summary>
		/// COUNT(*) OVER () is evaluated after GROUP BY and HAVING, so it counts qualifying
		/// computers rather than requests and repeats that total on every row. For example, 12
		/// computers give the summary 'Active Blacklisted computers: 12' with errorlevel 0, and 3
		/// computers give errorlevel 1.
		/// </summary>
		private const string SQlQuery = @"select " +
										"\r\n             'Active Blacklisted computers: ' + cast (COUNT (*) OVER () as nvarchar (20)) as 'Summary' " +
										"\r\n        ,case " +
										"\r\n            when COUNT (*) OVER () > 10 then 0" +
										"\r\n            when COUNT (*) OVER () > 0 then 1" +
										"\r\n            else 2" +
										"\r\n            end" +
										"\r\n      as 'errorlevel'" +
										"\r\nfrom AgentBlacklist ab" +
										"\r\njoin Evt_NS_Client_Config_Request ccr on ccr.ResourceGuid = ab.Guid" +
										"\r\njoin vRM_Computer_Item c on c.Guid = ccr.ResourceGuid" +
										"\r\nwhere ccr.StartTime > GETDATE () - 7" +
										"\r\ngroup by c.Name" +
										"\r\nhaving COUNT (ccr.ResourceGuid) > 5";

		private const string detailsSQlQuery = @"select c.Name, COUNT (ccr.ResourceGuid)" +
												"\r\nfrom AgentBlacklist ab" +
												"\r\njoin Evt_NS_Client_Config_Request ccr on ccr.ResourceGuid = ab.Guid" +
												"\r\njoin vRM_Computer_Item c on c.Guid = ccr.ResourceGuid" +
												"\r\nwhere ccr.StartTime > GETDATE () - 7" +
												"\r\ngroup by c.Name" +
												"\r\nhaving COUNT (ccr.ResourceGuid) > 5";

        public cTestAgentBlacklistActive()
		{
			setKB(@"TECH206171");
			baseSQlQuery = SQlQuery;
			baseDetailsSQlQuery = detailsSQlQuery;
			category = eTestCategory.SMP;
			setAdditionalTestInfo(@"Agent Blacklisting is a process that is designed to help the Notification Server handle merging. " +
								"\r\n" +
								"\r\nThis test indicates that active computers have some how become blacklisted.  " +
								"\r\n" +
								"\r\nIt is checking to see if:" +
								"\r\n- Computers have requested a new configuration in the last 7 days" +
								"\r\n- And it has done so more than 5 times");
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
					// Every row carries the same window total, so the first row is enough and the
					// loop breaks after it; a value that int.Parse cannot read ends in the catch
					// block.
					errorLevel = (eAutoErrorLevel)int.Parse(reader["errorLevel"].ToString());
					testResults = reader["summary"].ToString();
					break;
				}
				cleanUpSQLConnection();
				// When no computer qualifies, the grouped query returns no rows and the loop never
				// assigns errorLevel. If errorLevel is still eNone, the empty result is reported
				// as Information.
				if (errorLevel == eAutoErrorLevel.eNone)
				{
					errorLevel = eAutoErrorLevel.Information;
					testResults = @"Agent Blacklist does not contain any actively communicating computers";
				}
			}
			catch (Exception e)
			{
				errorLevel = eAutoErrorLevel.eTestException;
				testResults = string.Format("Unable to complete this test: \"{0}\" {1}", ToString(), e.Message);
			}
			return this;
		}
	}
}
