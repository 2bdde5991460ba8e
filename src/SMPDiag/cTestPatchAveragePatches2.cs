/*
 * Counts Software Update Policies that reference more than 50 advertisements through the
 * 'swuadvert' hint and flags any such policy for review. The summary query returns a single count,
 * which runTest turns into Verify when above zero and Information otherwise. The details query
 * lists the offending policies by name with their counts, largest first.
 */
using System;

namespace SMPDiag
{
	class cTestPatchAveragePatches2 : cAutoDiagnostic
	{
		/// <summary>
		/// HAVING uses a strict &gt; 50, so a policy with exactly 50 references is not counted.
		/// COUNT over the derived table always yields one row, which is 0 when no policy qualifies.
		/// </summary>
		private const string SQlQuery = "select COUNT (a.Guid)\r\n\tfrom\r\n\t\t(\r\n\t\t\tselect pol.Guid\r\n\t\t\tfrom Item Pol\r\n\t\t\t\tjoin ItemReference ir on ir.ParentItemGuid = pol.Guid\r\n\t\t\t\t\tand ir.Hint = 'swuadvert'\r\n\t\t\tgroup by pol.Guid\r\n\t\t\thaving COUNT (ir.ChildItemGuid) > 50\r\n\t\t) a";
		private const string detailsSQlQuery = "select pol.Name, COUNT (ir.ChildItemGuid)\r\n\tfrom Item Pol\r\n\t\tjoin ItemReference ir on ir.ParentItemGuid = pol.Guid\r\n\t\t\tand ir.Hint = 'swuadvert'\r\n\tgroup by pol.Name\r\n\thaving COUNT (ir.ChildItemGuid) > 50\r\n\torder by 2 desc";
		public cTestPatchAveragePatches2()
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
				openSQLConnection();
				command.CommandText = SQlQuery;
				reader = command.ExecuteReader();
				while (reader.Read())
				{
					long advCount = long.Parse(reader[0].ToString());

					// Example: a count of 3 gives Verify and "Number of policies with 50+ patches:
					// 3".
					this.errorLevel = ((advCount > 0) ? eAutoErrorLevel.Verify : eAutoErrorLevel.Information);
					this.testResults = string.Format("Number of policies with 50+ patches: {0:n0}", advCount);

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
