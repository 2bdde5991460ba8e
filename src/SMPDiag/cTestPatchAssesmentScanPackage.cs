/*
 * Counts package servers on which one specific software package, identified by a fixed GUID, is
 * not in Ready status. The summary query compares that count with the number of distinct package
 * service resources and returns the summary text plus an integer errorlevel, which runTest casts
 * to eAutoErrorLevel. The details query lists each affected server with the package name and
 * status.
 */
using System;
using System.Windows.Forms;

namespace SMPDiag
{
	class cTestPatchAssesmentScanPackage : cAutoDiagnostic
	{
		#region SQL Statements
		const string SQlQuery =
@"declare @PkgSvrCount as float
set @PkgSvrCount = (select COUNT (distinct Guid) from vPackageServiceResource)

select 'Status of ''Patch Windows System Assessment Scan Tool Package'': ' + cast (COUNT (*) as nvarchar (20)) as 'Summary' 
            ,case 
            when cast (COUNT (*) as float) > (@PkgSvrCount * .9) then 0
            when cast (COUNT (*) as float) > (@PkgSvrCount * .5) then 1
            else 2
      end
      as 'errorlevel'
      ,cast (COUNT (*) as float)
from SWDPackageServer ps
join vRM_Software_Package_Item r on r.Guid = ps.PackageId
where r.Guid = '6D417916-467C-46A7-A870-6D86D9345B61'
and ps.Status <> 'Ready'";

		/// <summary>
		/// When Description is NULL, '  ' + NULL is NULL and ISNULL turns it into '', so only the
		/// status shows. Otherwise the description follows the status after two spaces.
		/// </summary>
		const string detailsSQlQuery =
@"select c.Name as 'Package Server', r.Name 'Package', ps.Status +  isnull ('  ' + ps.Description, '') 'Status'
from SWDPackageServer ps
join vRM_Software_Package_Item r on r.Guid = ps.PackageId
join vRM_Computer_Item c on c.Guid = ps.PkgSvrId
where r.Guid = '6D417916-467C-46A7-A870-6D86D9345B61'
and ps.Status <> 'Ready' ";
		#endregion

		public cTestPatchAssesmentScanPackage()
		{
			setKB("TECH187750");
			this.baseSQlQuery = SQlQuery;
			this.baseDetailsSQlQuery = detailsSQlQuery;
			this.setConsoleLinkItemGuid(new Guid("c27dbb50-6ddf-4125-87c1-d8f5b588491d"));
			this.category = eTestCategory.PATCH;
			// Explanatory text kept with the test: not-ready states are expected after a PMImport
			// and matter only if the count does not fall.
			setAdditionalTestInfo("The Patch Windows System Assessment Scan Tool Package is a required part of the Agent process that gathers inventory and installs updates.  If Package servers do not have the package in a Ready state it can affect patching. \r\n\r\nIt is normal for this to occur after a PMImport has completed as the package is often updated as the end of the PMImport process.  If the count is not dropping over the time frame that Package servers request a new configuration, this will need to be addressed.");
		}

		internal override cAutoDiagnostic runTest()
		{
			try
			{
				openSQLConnection();
				this.command.CommandText = SQlQuery;
				this.reader = command.ExecuteReader();

				// The aggregate without GROUP BY always yields one row, so the first row is the
				// only one.
				while (this.reader.Read())
				{
					// The SQL values 0, 1 and 2 are cast directly, so they must match
					// eAutoErrorLevel.
					this.errorLevel = (eAutoErrorLevel)Int32.Parse(this.reader["errorLevel"].ToString());
					this.testResults = this.reader["summary"].ToString();
					break;
				}
				cleanUpSQLConnection();

			}
			catch (Exception Err)
			{
				this.errorLevel = eAutoErrorLevel.eTestException;
				this.testResults = String.Format(@"Unable to complete this test: ""{0}"" {1}", this.ToString(), Err.Message);
			}

			return this;
		}
	}
}
