/*
 * Compares the vendors linked to software bulletins through one resource association type with the
 * providers named in patch severity ratings. It counts vendors missing from either side or named
 * differently on each side. The summary SQL returns that count with level 1 when any exist and 2
 * otherwise, and runTest casts the level to eAutoErrorLevel. detailsSQlQuery lists each mismatched
 * pair for drill-down.
 */
using System;
using System.Windows.Forms;

namespace SMPDiag
{
    class cTestPatchVendorGuidMissmatch :cAutoDiagnostic
    {
        /// <summary>
        /// Both sides are de-duplicated and then full-outer-joined on GUID, so a vendor present on
        /// only one side comes back with the other side NULL and is counted by the last two
        /// conditions. A GUID on both sides with different company names is counted by the name
        /// test. A vendor with severity ratings but no bulletin association gives "Missing or
        /// Missmatched vendors: 1" and level 1.
        /// </summary>
        const string SQlQuery =
            "select " +
            "\r\n             'Missing or Missmatched vendors: ' + cast (COUNT (*) as nvarchar (20)) as 'Summary' " +
            "\r\n        ,case " +
            "\r\n            when COUNT (*) > 0 then 1" +
            "\r\n            else 2" +
            "\r\n            end" +
            "\r\n      as 'errorlevel'" +
            "\r\n      from " +
            "\r\n            (" +
            "\r\n                  select distinct comp.Guid, comp.Name" +
            "\r\n                  from ResourceAssociation ra" +
            "\r\n                  join vRM_Company_Item comp on comp.Guid = ra.ChildResourceGuid" +
            "\r\n                  where ra.ResourceAssociationTypeGuid = '2FFEB9F0-601E-4746-A830-BDB200076503'--Software Bulletin To Vendor" +
            "\r\n            ) a" +
            "\r\n      full outer join " +
            "\r\n            (" +
            "\r\n                  select distinct sr.ProviderGuid, comp2.Name" +
            "\r\n                  from Inv_PM_Severity_Rating sr" +
            "\r\n                  join vRM_Company_Item comp2 on comp2.Guid = sr.ProviderGuid" +
            "\r\n            ) b on b.ProviderGuid = a.Guid" +
            "\r\n      where (a.Guid is not null and b.ProviderGuid is not null and a.Guid <> b.ProviderGuid)" +
            "\r\n            or (a.Name is not null and b.Name is not null and a.Name <> b.Name)" +
            "\r\n            or (a.Guid is null and b.ProviderGuid is not null)" +
            "\r\n            or (a.Guid is not null and b.ProviderGuid is null)";

        /// <summary>
        /// Uses the same join and filter as the summary. ISNULL puts a message in place of a
        /// missing name and an empty string in place of a missing GUID, so each row shows which
        /// side lacks the vendor. Both GUID columns share the alias 'VendorGuid'.
        /// </summary>
        const string detailsSQlQuery =
            "select " +
            "\r\n             ISNULL (a.Name, 'Incorrect or missing ResourceAssociation') as 'Vendor per (ResourceAssociation)'" +
            "\r\n            ,ISNULL (cast (a.Guid as nvarchar (50)), '') 'VendorGuid'" +
            "\r\n            ,ISNULL (b.Name, 'Incorrect or missing Provider') 'Vendor per (Inv_PM_Severity_Rating)'" +
            "\r\n            ,ISNULL (cast (b.ProviderGuid as nvarchar (50)), '') 'VendorGuid' " +
            "\r\n      from " +
            "\r\n            (" +
            "\r\n                  select distinct comp.Guid, comp.Name" +
            "\r\n                  from ResourceAssociation ra" +
            "\r\n                  join vRM_Company_Item comp on comp.Guid = ra.ChildResourceGuid" +
            "\r\n                  where ra.ResourceAssociationTypeGuid = '2FFEB9F0-601E-4746-A830-BDB200076503'--Software Bulletin To Vendor" +
            "\r\n            ) a" +
            "\r\n      full outer join " +
            "\r\n            (" +
            "\r\n                  select distinct sr.ProviderGuid, comp2.Name" +
            "\r\n                  from Inv_PM_Severity_Rating sr" +
            "\r\n                  join vRM_Company_Item comp2 on comp2.Guid = sr.ProviderGuid" +
            "\r\n            ) b on b.ProviderGuid = a.Guid" +
            "\r\n      where (a.Guid is not null and b.ProviderGuid is not null and a.Guid <> b.ProviderGuid)" +
            "\r\n            or (a.Name is not null and b.Name is not null and a.Name <> b.Name)" +
            "\r\n            or (a.Guid is null and b.ProviderGuid is not null)" +
            "\r\n            or (a.Guid is not null and b.ProviderGuid is null)";

        public cTestPatchVendorGuidMissmatch()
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

                // The aggregate returns one row. The lookups 'errorLevel' and 'summary' reach the
                // aliases 'errorlevel' and 'Summary' only through name matching that ignores case.
                while (reader.Read())
                {
                    //Record the first record's error level and string if there are multiple 'servers' in the environment.
                    errorLevel = (eAutoErrorLevel)int.Parse(reader["errorLevel"].ToString());
                    testResults = reader["summary"].ToString();
                    break;
                }
                cleanUpSQLConnection();
            }
            catch (Exception e)
            {
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = string.Format("Unable to complete this test: \"{0}\" {1}", this.ToString(), e.Message);
            }

            return this;
        }
    }
}
