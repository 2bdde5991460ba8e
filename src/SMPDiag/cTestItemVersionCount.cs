/*
 * Finds the largest number of stored versions kept for any single item in ItemVersionData, leaving
 * out three excluded item GUIDs, and flags counts above 1000. runTest follows the base class
 * sequence: it opens the connection, reads through the shared command and reader, and cleans up
 * before grading. The detail query names the five items with the most versions, along with their
 * product.
 */
using System;
using System.Data.SqlClient;

namespace SMPDiag
{
    class cTestItemVersionCount : cAutoDiagnostic
    {
        /// <summary>
        /// Groups version rows per item and keeps the largest count. When no rows qualify, GROUP BY
        /// returns nothing and resultCount keeps the value it already holds.
        /// </summary>
        private const string SQlQuery =
@"SELECT TOP 1 COUNT(ivd.VersionGuid)
FROM ItemVersionData ivd
    JOIN ItemVersions iv on iv.VersionGuid = ivd.VersionGuid
WHERE iv.ItemGuid not in 
('C27DBB50-6DDF-4125-87C1-D8F5B588491D', --'Import Patch Data for Windows' 
'99B6A96A-F0A2-40FA-88BB-9DDFA97B4DDF', --'Distribute Software Updates'
'3D500009-23AA-477C-82A5-8B707C9F8C29') --'Download Software Update Package'
GROUP BY iv.ItemGuid
ORDER BY COUNT(ivd.VersionGuid) desc";
        /// <summary>
        /// The inner join to vProduct leaves out any item whose product has no match there.
        /// </summary>
        private const string detailsSQlQuery =
@"SELECT top 5 i.Name 'Item Name', COUNT (iv.VersionGuid), vp.Name 'Solution\Product'
FROM ItemVersionData ivd
    JOIN ItemVersions iv on iv.VersionGuid = ivd.VersionGuid
    JOIN Item i on i.Guid = iv.ItemGuid
    JOIN vProduct vp on vp.Guid = i.ProductGuid
WHERE iv.ItemGuid not in 
('C27DBB50-6DDF-4125-87C1-D8F5B588491D', --'Import Patch Data for Windows' 
'99B6A96A-F0A2-40FA-88BB-9DDFA97B4DDF', --'Distribute Software Updates'
'3D500009-23AA-477C-82A5-8B707C9F8C29') --'Download Software Update Package'
GROUP BY i.Name, i.Guid, vp.Name
ORDER BY COUNT(ivd.VersionGuid) desc";
        private long resultCount = 0;
        public cTestItemVersionCount()
            : base()
        {
            setKB("TECH46681");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.SMP;
            setAdditionalTestInfo("There is a table named ItemVersionData that contains a version of many policies and tasks that have been created.  It saves the full content every time a change is made for these types of items.  While this is helpful for historical purposes it can cause performance problems if we store too many versions of any item.\r\n\r\nThis test is checking to see if:\r\n- Any Item in the table has more than 1000 versions being kept\r\n- Due to the nature of Patch it has three policies that can fall into this often and are not typically a problem, because of this they are excluded from the test\r\n    --Import Patch Data for Windows \r\n    --Distribute Software Updates\r\n    --Download Software Update Package");
        }
        internal override cAutoDiagnostic runTest()
        {
            try
            {
                openSQLConnection();
                command.CommandText = SQlQuery;
                reader = command.ExecuteReader();
                while(reader.Read())
                {
                    // TOP 1 means at most one row comes back.
                    resultCount = Int64.Parse(reader[0].ToString());
                }
                cleanUpSQLConnection();
                
                // The limit is strict: 1000 versions is Information and 1001 is Action.
                errorLevel = resultCount > 1000 ? eAutoErrorLevel.Action : eAutoErrorLevel.Information;
                testResults = String.Format("Highest item version count: {0:n0}",resultCount);
            }
            catch (Exception e)
            {
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = String.Format("Unable to complete this test: \"{0}\" {1}",ToString(),e.Message);
            }
            return this;
        }
    }
}
