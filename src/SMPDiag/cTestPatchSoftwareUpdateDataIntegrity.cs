/*
 * Checks software updates whose vendor data disagrees between the severity-rating inventory and
 * the software-component-to-company association. The summary query counts such records and derives
 * an error level. runTest reads that single row into errorLevel and testResults, and the details
 * query stored in the base class lists the same records by name. Any failure, including a parse
 * failure, becomes eTestException with the exception message.
 */
using System;
using System.Data.SqlClient;
using System.Management;
using System.Windows.Forms;

namespace SMPDiag
{
	class cTestPatchSoftwareUpdateDataIntegrity : cAutoDiagnostic
	{
		/// <summary>
		/// A row counts when the rating row is missing, when the association is missing, or when
		/// both exist but name different companies. A row never counts when both are missing: an
		/// update with a rating and no association counts, while one with neither does not.
		/// COUNT(*) counts joined rows, so an update with two matching association rows counts
		/// twice.
		/// </summary>
		private const string SQlQuery = "select 'Software Update Data Integrity issues: ' + cast (COUNT (*) as nvarchar (20)) as 'Summary' " +
										"\r\n        ,case " +
										"\r\n        when COUNT (*) > 0 then 1" +
										"\r\n        else 2" +
										"\r\n  end" +
										"\r\n  as 'errorlevel'" +
										"\r\n  from " +
										"\r\n        (" +
										"\r\n              select " +
										"\r\n                    vsu.Guid as 'SoftwareUpdate Guid'" +
										"\r\n              from vRM_Patch_Software_Update_Item vsu" +
										"\r\n              left join [Inv_PM_Severity_Rating] ipsr on ipsr._ResourceGuid = vsu.Guid" +
										"\r\n              left join ResourceAssociation su2vend on su2vend.ParentResourceGuid = vsu.Guid" +
										"\r\n                    and su2vend.ResourceAssociationTypeGuid = '292DBD81-1526-423A-AE6D-F44EB46C5B16'--Software Component to Company" +
										"\r\n              where (ipsr._ResourceGuid is null " +
										"\r\n                        or su2vend.ChildResourceGuid is null" +
										"\r\n                        or (ipsr.ProviderGuid IS NOT NULL and su2vend.ChildResourceGuid IS NOT NULL and ipsr.ProviderGuid <> su2vend.ChildResourceGuid))" +
										"\r\n                        and (ipsr._ResourceGuid is not null or su2vend.ChildResourceGuid is not null)" +
										"\r\n              ) a";

        /// <summary>
        /// Applies the same filter as the summary and also joins the bulletin that holds each
        /// update and that bulletin's company. ISNULL replaces a missing company name with text
        /// that says which source is absent.
        /// </summary>
        private const string detailsSQlQuery = "select" +
                                        "\r\n      vsb.Name as 'Bulletin' " +
                                        "\r\n      ,vsu.Name as 'Software Update'" +
                                        "\r\n      ,ISNULL (cast (vc.Name as varchar(max)), 'Missing Inv_PM_Severity_Rating data')  as 'Severity Rating Company'" +
                                        "\r\n      ,ISNULL (cast (vc2.Name as varchar (max)), 'Missing ''Software Component to Company'' Association') as 'Association Company'" +
                                        "\r\n      ,vci.Name as 'Bulletins Company'" +
                                        "\r\n      ,vc.Guid as 'Inv_PM_Severity_RatingGuid'" +
                                        "\r\n      ,vc2.Guid as 'ResourceAssociationGuid'" +
                                        "\r\nfrom vRM_Patch_Software_Update_Item vsu" +
                                        "\r\nleft join [Inv_PM_Severity_Rating] ipsr on ipsr._ResourceGuid = vsu.Guid" +
                                        "\r\nleft join vRM_Company_Item vc on vc.Guid = ipsr.ProviderGuid" +
                                        "\r\nleft join ResourceAssociation su2vend on su2vend.ParentResourceGuid = vsu.Guid" +
                                        "\r\n    and su2vend.ResourceAssociationTypeGuid = '292DBD81-1526-423A-AE6D-F44EB46C5B16'--Software Component to Company" +
                                        "\r\nleft join vRM_Resource_Item vc2 on vc2.Guid = su2vend.ChildResourceGuid" +
                                        "\r\nleft join ResourceAssociation su2bul on su2bul.ChildResourceGuid = vsu.Guid" +
                                        "\r\n      and su2bul.ResourceAssociationTypeGuid = '7EEAB03A-839C-458D-9AF2-55DB6B173293'--Software Bulleting to Component" +
                                        "\r\nleft join vRM_Software_Bulletin_Item vsb on vsb.Guid = su2bul.ParentResourceGuid" +
                                        "\r\nleft join ResourceAssociation bul2vend on bul2vend.ParentResourceGuid = vsb.Guid" +
                                        "\r\n      and bul2vend.ResourceAssociationTypeGuid = '2FFEB9F0-601E-4746-A830-BDB200076503'" +
                                        "\r\nleft join vRM_Company_Item vci on vci.Guid = bul2vend.ChildResourceGuid" +
                                        "\r\nwhere (ipsr._ResourceGuid is null " +
                                        "\r\n    or su2vend.ChildResourceGuid is null" +
                                        "\r\n    or (ipsr.ProviderGuid IS NOT NULL and su2vend.ChildResourceGuid IS NOT NULL and ipsr.ProviderGuid <> su2vend.ChildResourceGuid))" +
                                        "\r\n    and (ipsr._ResourceGuid is not null or su2vend.ChildResourceGuid is not null)";

        public cTestPatchSoftwareUpdateDataIntegrity()
		{
			setKB(@"");
			baseSQlQuery = SQlQuery;
			baseDetailsSQlQuery = detailsSQlQuery;
			category = eTestCategory.PATCH;
		}

		/// <summary>
		/// Returns this instance, so the caller gets the same object with errorLevel and
		/// testResults filled in.
		/// </summary>
		internal override cAutoDiagnostic runTest()
		{
			try
			{
				openSQLConnection();
				command.CommandText = SQlQuery;
				reader = command.ExecuteReader();
				while (reader.Read())
				{
					// The aggregate without GROUP BY always yields exactly one row: errorlevel 1
					// when issues exist and 2 when none do. For zero issues the summary reads
					// 'Software Update Data Integrity issues: 0'.
					errorLevel = (eAutoErrorLevel)int.Parse(reader["errorLevel"].ToString());
					testResults = reader["summary"].ToString();
					break;
				}
				cleanUpSQLConnection();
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
