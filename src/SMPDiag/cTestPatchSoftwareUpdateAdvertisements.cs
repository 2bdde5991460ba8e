/*
 * Counts advertisements that are disabled inside enabled Software Update Policies and whose update
 * is not superseded. runTest reads the single count from the summary query into resultCount, then
 * sets Verify when the count is above zero and Information when it is zero. The details query
 * lists each policy and advertisement pair, sorted by policy and then advertisement name.
 */
using System;

namespace SMPDiag
{
	class cTestPatchSoftwareUpdateAdvertisements : cAutoDiagnostic
	{
		/// <summary>
		/// Advertisements hang off policies through 'swuadvert' references and link to their update
		/// through a 'swu' reference. The left join to ResourceAssociation finds a superseding
		/// parent of the given association type, and "super.ParentResourceGuid is null" keeps only
		/// updates without one. DISTINCT stops an advertisement that matches several rows from
		/// being counted more than once.
		/// </summary>
		private const string SQlQuery = "select COUNT (distinct advert.Guid)\r\nfrom Item Pol\r\n      join ItemActive iapol on iapol.Guid = pol.Guid\r\n      join ItemReference ir on ir.ParentItemGuid = pol.Guid\r\n            and ir.Hint = 'swuadvert'\r\n      join Item advert on advert.Guid = ir.ChildItemGuid\r\n                  left join ItemReference ir2 on ir2.ParentItemGuid = ir.ChildItemGuid\r\n            and ir2.Hint = 'swu'\r\n      left join ResourceAssociation super on super.ChildResourceGuid = ir2.ChildItemGuid\r\n            and super.ResourceAssociationTypeGuid = '644A995E-211A-4D94-AA8A-788413B7BE5D'--Software Component Supersedes Software Component\r\n      join ItemActive iaadvert on iaadvert.Guid = advert.Guid\r\nwhere iapol.Enabled = 1 and iaadvert.Enabled = 0\r\n      and super.ParentResourceGuid is null";
        private const string detailsSQlQuery = "select distinct \r\n       pol.Name 'Software Update Policy'\r\n      ,advert.Name 'Software Update Advertisement'\r\nfrom Item Pol\r\n      join ItemActive iapol on iapol.Guid = pol.Guid\r\n      join ItemReference ir on ir.ParentItemGuid = pol.Guid\r\n            and ir.Hint = 'swuadvert'\r\n      join Item advert on advert.Guid = ir.ChildItemGuid\r\n      left join ItemReference ir2 on ir2.ParentItemGuid = ir.ChildItemGuid\r\n            and ir2.Hint = 'swu'\r\n      left join ResourceAssociation super on super.ChildResourceGuid = ir2.ChildItemGuid\r\n            and super.ResourceAssociationTypeGuid = '644A995E-211A-4D94-AA8A-788413B7BE5D'--Software Component Supersedes Software Component\r\n      join ItemActive iaadvert on iaadvert.Guid = advert.Guid\r\nwhere iapol.Enabled = 1 and iaadvert.Enabled = 0\r\n      and super.ParentResourceGuid is null\r\norder by 1, 2";
        /// <summary>
        /// Kept as a field, so it is not reset between runs: the value reported is the one the last
        /// read row supplied.
        /// </summary>
        long resultCount = 0;

		public cTestPatchSoftwareUpdateAdvertisements()
		{
			setKB("HOWTO56242");
			this.baseSQlQuery = SQlQuery;
			this.baseDetailsSQlQuery = detailsSQlQuery;

            this.category = eTestCategory.PATCH;
			this.setConsoleLinkItemGuid(new Guid("21c32410-ed2c-4bf4-80fb-b1a72a0e5aba"));
			this.setAdditionalTestInfo("When Software Update Policies are created it is done by selecting the desired Bulletin\\s.  Individual updates can then be de-selected in the advanced options.  This check shows a count of updates for enabled policies that are disabled and NOT superseded on the Advanced tabd.  This can be normal if some things are not needed for an environment however results below should be evaluated to verify that.");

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
					resultCount = long.Parse(reader[0].ToString());
				}
				cleanUpSQLConnection();

				// The level and message are set after the connection cleanup, using the count read
				// above. Example: 4 gives Verify and "Disabled Software Update Advertisements: 4".
				errorLevel = (resultCount > 0 ? eAutoErrorLevel.Verify : eAutoErrorLevel.Information);
				testResults = string.Format("Disabled Software Update Advertisements: {0:n0}",resultCount);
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
