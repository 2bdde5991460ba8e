/*
 * Counts software bulletins whose severity-rating record and vendor association disagree, and
 * takes the grade and summary text straight from that one-row result: 1 when any such bulletin
 * exists, 2 otherwise. The details query lists each such bulletin with the company named on each
 * side, substituting a placeholder message where a side is missing.
 */
using System;

namespace SMPDiag
{
    class cTestPatchBulletinDataIntegrity : cAutoDiagnostic
    {
		/// <summary>
		/// A bulletin counts when it has a severity row but no vendor association, an association
		/// but no severity row, or both with different company GUIDs. The LEFT JOINs keep bulletins
		/// that lack either side so those cases can be seen; a bulletin with neither side matches
		/// no condition and is not counted.
		/// </summary>
		private const string SQlQuery = @"select 'Bulletin Data Integrity issues: ' + cast (COUNT (*) as nvarchar (20)) as 'Summary' 
    ,case 
    when COUNT (*) > 0 then 1
    else 2
end
as 'errorlevel'
from 
    (
          select 
                vsb.Guid as 'Bulletin Guid'
          from vRM_Software_Bulletin_Item vsb
          left join [Inv_PM_Severity_Rating] ipsr on ipsr._ResourceGuid = vsb.Guid
          left join ResourceAssociation bul2company on bul2company.ParentResourceGuid = vsb.Guid
                and bul2company.ResourceAssociationTypeGuid = '2FFEB9F0-601E-4746-A830-BDB200076503'--Software Bulletin To Vendor
          where (ipsr._ResourceGuid is null and bul2company.ChildResourceGuid is not null) 
                or (ipsr._ResourceGuid is not null and bul2company.ChildResourceGuid is null)
                or (ipsr.ProviderGuid is not null and bul2company.ChildResourceGuid is not null and ipsr.ProviderGuid <> bul2company.ChildResourceGuid)
          ) a";

		private const string detailsSQlQuery = @"select 
       vsb.Name as 'Bulletin' 
      ,ISNULL (cast (vc.Name as varchar(max)), 'Missing Inv_PM_Severity_Rating data')  as 'Severity Rating Company'
      ,ISNULL (cast (vc2.Name as varchar (max)), 'Missing ''Software Bulletin to Company'' Association') as 'Association Company'
      ,vc.Guid as 'Inv_PM_Severity_RatingGuid'
      ,vc2.Guid as 'ResourceAssociationGuid'      
from vRM_Software_Bulletin_Item vsb
left join [Inv_PM_Severity_Rating] ipsr on ipsr._ResourceGuid = vsb.Guid
left join vRM_Company_Item vc on vc.Guid = ipsr.ProviderGuid
left join ResourceAssociation bul2company on bul2company.ParentResourceGuid = vsb.Guid
    and bul2company.ResourceAssociationTypeGuid = '2FFEB9F0-601E-4746-A830-BDB200076503'--Software Bulletin To Vendor
left join vRM_Company_Item vc2 on vc2.Guid = bul2company.ChildResourceGuid
where (ipsr._ResourceGuid is null and bul2company.ChildResourceGuid is not null) 
    or (ipsr._ResourceGuid is not null and bul2company.ChildResourceGuid is null)
    or (ipsr.ProviderGuid is not null and bul2company.ChildResourceGuid is not null and ipsr.ProviderGuid <> bul2company.ChildResourceGuid)";


        public cTestPatchBulletinDataIntegrity()
        {
			setKB("");
			baseSQlQuery = SQlQuery;
			baseDetailsSQlQuery = detailsSQlQuery;
			category = eTestCategory.PATCH;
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
					// Column lookup by name falls back to a case-insensitive match, so
					// "errorLevel" and "summary" find the SQL's 'errorlevel' and 'Summary'.
					base.errorLevel = (eAutoErrorLevel)int.Parse(reader["errorLevel"].ToString());
					base.testResults = reader["summary"].ToString();
					// The aggregate has no GROUP BY, so exactly one row comes back even when the
					// count is 0.
					break;
				}

				cleanUpSQLConnection();
			}
			catch (Exception ex)
			{
				errorLevel = eAutoErrorLevel.eTestException;
				testResults = string.Format("Unable to complete this test: \"{0}\" {1}", ToString(), ex.Message);
			}

			return this;
		}
    }
}
