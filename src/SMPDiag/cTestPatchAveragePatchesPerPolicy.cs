/*
 * Reports how many advertisements Software Update Policies hold on average and flags the result
 * when the average exceeds 50. The summary query groups 'swuadvert' references per policy, then
 * returns a text summary plus the numeric average. runTest shows the text and uses the number only
 * to pick the level. The details query lists the ten policies with the most advertisements.
 */
using System;

namespace SMPDiag
{
	class cTestPatchAveragePatchesPerPolicy : cAutoDiagnostic
	{
		/// <summary>
		/// COUNT over the per-policy rows gives the number of policies and SUM gives the total. AVG
		/// over integer counts is truncated to a whole number. With no policies, COUNT gives 0
		/// while SUM and AVG are NULL and shown as 'None', and the second column falls back to 0.
		/// </summary>
		private const string SQlQuery = "select 'Total Policies: ' + ISNULL (CAST (COUNT (a.Adverts) as NVARCHAR (50)), 'None') + ', Total Advertisements: ' + ISNULL (CAST (SUM (a.Adverts) as NVARCHAR (50)), 'None') + ', Average Per Policy:' + ISNULL (CAST (AVG (a.Adverts) as NVARCHAR (50)), 'None') as summary, ISNULL(AVG (a.Adverts), '0')\r\n\tfrom\r\n\t\t(\r\n\t\t\tselect COUNT (ir.ChildItemGuid) as Adverts\r\n\t\t\tfrom Item Pol\r\n\t\t\t\tjoin ItemReference ir on ir.ParentItemGuid = pol.Guid\r\n\t\t\t\t\tand ir.Hint = 'swuadvert'\r\n\t\t\tgroup by pol.Guid\r\n\t\t) a";
		private const string detailsSQlQuery = "select top 10 pol.Name as 'Software Update Policy', COUNT (ir.ChildItemGuid) as 'Count of Advertisements'\r\n\tfrom Item Pol\r\n\t\tjoin ItemReference ir on ir.ParentItemGuid = pol.Guid\r\n\t\t\tand ir.Hint = 'swuadvert'\r\n\tgroup by pol.Guid, pol.Name\r\n\torder by 2 desc";

		public cTestPatchAveragePatchesPerPolicy()
		{
			setKB("HOWTO56242");
			this.baseSQlQuery = SQlQuery;
			this.baseDetailsSQlQuery = detailsSQlQuery;
			this.setConsoleLinkItemGuid(new Guid("21c32410-ed2c-4bf4-80fb-b1a72a0e5aba"));
            this.category = eTestCategory.PATCH;
			this.setAdditionalTestInfo("Creating Software Update Policies with too many software updates may cause time out issues when saving changes. The limitation is around 50 Updates. Keep in mind each Bulletin holds multiple updates. Best practice is to limit a Software Update Policy to all Bulletins released that month, however having multiple languages enabled or Bulletins with a large number of Updates could make it so that even the months need to be split up.");
		}

		internal override cAutoDiagnostic runTest()
		{
			try
			{
				base.openSQLConnection();
				command.CommandText = SQlQuery;
				reader = command.ExecuteReader();

				while (reader.Read())
				{
					if (reader["summary"] != DBNull.Value)
					{
						testResults = reader["summary"].ToString();

					}

					// Example: policies with 40 and 70 advertisements average 55, which is above
					// 50 and gives Verify.
					long advCount = long.Parse(reader[1].ToString());

					this.errorLevel = ((advCount > 50) ? eAutoErrorLevel.Verify : eAutoErrorLevel.Information);
					// The fallback text is used only when the summary column is NULL, so the level
					// is still set from the average either way.
					if (reader["summary"] == DBNull.Value)
						this.testResults = string.Format("Average patches per policy: {0:n0}", advCount);

					break;
				}

				cleanUpSQLConnection();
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
