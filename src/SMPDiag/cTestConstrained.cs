/*
 * Counts sites where none of the linked site-server package services has IsPrimary set, and
 * reports Action when any such site exists. The SQL gathers manual assignments from two stored
 * procedures into a table variable. It adds the sites reached through site-to-subnet associations
 * and the computers on those subnets. runTest sums the returned rows into sitesWithoutASite and
 * turns the total into the result.
 */
using System;
using System.Data.SqlClient;
using System.Management;
using System.Windows.Forms;

namespace SMPDiag
{
	class cTestConstrained : cAutoDiagnostic
	{
		/// <summary>
		/// The outer select groups by SiteGuid, so COUNT(distinct man.SiteGuid) is 1 on every row
		/// and the number of rows equals the number of qualifying sites. UNION removes duplicate
		/// (SiteGuid, IsPrimary) pairs before grouping, and HAVING max(...) = 0 drops any site with
		/// at least one primary service.
		/// </summary>
		private const string SQlQuery = "declare @ManuallyAssigned as table  (Guid UNIQUEIDENTIFIER, SiteGuid UNIQUEIDENTIFIER)" +
										"\r\n" +
										"\r\ninsert into @ManuallyAssigned" +
										"\r\nexec spGetManualResourceTargetSiteServerAssignments" +
										"\r\n" +
										"\r\ninsert into @ManuallyAssigned" +
										"\r\nexec spGetManualSiteServerSiteAssignments" +
										"\r\n" +
										"\r\n" +
										"\r\nselect COUNT (distinct man.SiteGuid)" +
										"\r\nfrom " +
										"\r\n       (" +
										"\r\n             select ma.SiteGuid, psd.IsPrimary" +
										"\r\n             from @ManuallyAssigned ma" +
										"\r\n             join ResourceAssociation rass on rass.ChildResourceGuid = ma.Guid" +
										"\r\n                    and rass.ResourceAssociationTypeGuid = '5F00E96B-93F3-41F0-94A7-7DBBB8AEF841'" +
										"\r\n             join Inv_Package_Service_Details psd on psd._ResourceGuid = rass.ParentResourceGuid" +
										"\r\n" +
										"\r\n       union" +
										"\r\n" +
										"\r\n             SELECT ra.ParentResourceGuid, psd.IsPrimary" +
										"\r\n             FROM ResourceAssociation ra " +
										"\r\n                    JOIN RM_ResourceSite site ON site.Guid = ra.ParentResourceGuid " +
										"\r\n                    JOIN RM_ResourceSubnet sub ON sub.Guid = ra.ChildResourceGuid" +
										"\r\n                    LEFT JOIN Inv_Subnet isub ON isub._ResourceGuid = sub.Guid" +
										"\r\n                    JOIN Inv_AeX_AC_TCPIP ip ON ip.Subnet = isub.Subnet" +
										"\r\n                    join ResourceAssociation rass on rass.ChildResourceGuid = ip._ResourceGuid    " +
										"\r\n                           and rass.ResourceAssociationTypeGuid = '5F00E96B-93F3-41F0-94A7-7DBBB8AEF841'" +
										"\r\n                    join Inv_Package_Service_Details psd on psd._ResourceGuid = rass.ParentResourceGuid" +
										"\r\n                    join RM_ResourcePackageService rps on rps.Guid = psd._ResourceGuid" +
										"\r\n                           and rps.Deleted = 0" +
										"\r\n             WHERE ra.ResourceAssociationTypeGuid = 'F71ABA8C-8823-44c8-A750-F03DE84DC5F6'--Site To Subnet Association" +
										"\r\n       ) man" +
										"\r\nGROUP BY man.SiteGuid" +
										"\r\nHAVING max (cast (man.IsPrimary as int)) = 0" +
										"\r\n";

		/// <summary>
		/// Empty, so this test gives the base class no details query.
		/// </summary>
		private const string detailsSQlQuery = @"";

		private Int64 sitesWithoutASite = 0;

		public cTestConstrained()
		{
			setKB(@"howto44198");
			baseSQlQuery = SQlQuery;
			baseDetailsSQlQuery = detailsSQlQuery;
			category = eTestCategory.SMP;
			setAdditionalTestInfo("If sites are defined, a site is required to have a minmum of one unconstrained site server." +
								"\r\n" +
								"\r\n" +
								"\r\nThis test is checking:" +
								"\r\n- To see if any site servers are assgined to a site" +
								"\r\n- Defined as Contrained" +
								"\r\n- The site does not have at least one Unconstrained site server");
		}

		internal override cAutoDiagnostic runTest()
		{
			try
			{
				openSQLConnection();
				command.CommandText = SQlQuery;
				reader = command.ExecuteReader();
				// Reset before reading so that a second run on the same instance does not add to
				// the previous total.
				sitesWithoutASite = 0;
				while (reader.Read())
				{
					// Adds 1 for each qualifying site, so three such sites give three rows and a
					// total of 3.
					sitesWithoutASite += Int64.Parse(reader[0].ToString());
				}
				cleanUpSQLConnection();

				// Any positive total is Action, and zero, including an empty result set, is
				// Information. The {0:n0} format adds group separators, so 1234 shows as 1,234
				// under an en-US culture.
				if (sitesWithoutASite > 0)
				{
					errorLevel = eAutoErrorLevel.Action;
					testResults = string.Format("Sites without an unconstratined site server: {0:n0}", sitesWithoutASite);
				}
				else
				{
					errorLevel = eAutoErrorLevel.Information;
					testResults = string.Format("Sites server constraints appear correct.");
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
