/*
 * Flags an Organizational View setup where groups in views other than two listed ones outnumber
 * the groups in those two views by more than two to one. The summary query returns the excess
 * group count only when that condition holds and no row otherwise, so a count left at zero means a
 * pass. The details query lists every view with its group count for follow-up.
 */
using System;

namespace SMPDiag
{
    class cTestNonDefaultOG : cAutoDiagnostic
    {
		/// <summary>
		/// The inner query groups by view, so each row carries that view's group count in exactly
		/// one of its two columns. Example: the listed views hold 100 groups and the rest 250; 250
		/// &gt; 200, so one row with 250 comes back; with 150 instead, HAVING filters the row out.
		/// </summary>
		private const string SQlQuery = @"select SUM (a.[All Other OV's]) as [Count of non default OG's]
from 
       (
             select 
                     [Default and Active Directory OV's] = case when sc.ScopeSetGuid IN ('DA713C37-D04B-4069-BEC0-649079A78646', 'D8C07867-F25B-41AF-9C6A-82C1086B2179') then COUNT (sc.ScopeCollectionGuid)  else 0 end
                    ,[All Other OV's] = case when sc.ScopeSetGuid NOT IN ('DA713C37-D04B-4069-BEC0-649079A78646', 'D8C07867-F25B-41AF-9C6A-82C1086B2179') then COUNT (sc.ScopeCollectionGuid)  else 0 end
             from ScopeCollection sc
             join Item i on i.Guid = sc.ScopeSetGuid
             group by i.Name, sc.ScopeSetGuid
       ) a
having  SUM (a.[All Other OV's]) > SUM (a.[Default and Active Directory OV's]) * 2";

		private const string detailsSQlQuery = @"select 
        i.Name as 'Organizational View'
       ,sc.ScopeSetGuid
       ,COUNT (sc.ScopeCollectionGuid) as 'Count of Organizational Groups'
from ScopeCollection sc
       join Item i on i.Guid = sc.ScopeSetGuid
group by i.Name, sc.ScopeSetGuid";

        private long resultCount = 0;

        public cTestNonDefaultOG()
        {
			setKB("TECH198040");
			baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery; 
			category = eTestCategory.ASSET;
            setConsoleLinkItemGuid(new Guid("6dafff7f-ef1b-4d24-819e-241508319edb"));
            setAdditionalTestInfo(  "By default Asset/CMDB solutions populate several Organizational Hierarchies.  Depending on the number of locations and departments defined this can cause additional overhead to security potentially slowing some page loads in the console." + 
                                    "\r\nThe settings can be changed to not populate unneeded Organizational Views." +
                                    "\r\n" +
                                    "\r\nTo disable the Automatic updating go to: Settings> Service and Asset Management> CMDB Solution> Organizational Hierarchy Settings." +
                                    "\r\n" +
                                    "\r\nTo automatically update only the desired Organizational Views go to: Tasks> Jobs and Tasks> System Jobs and Tasks> Service and Asset Management> CMDB> Update Organizational Hierarchy.");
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
                    // An empty ScopeCollection table gives NULL sums, which fail the HAVING test,
                    // so no row is read and the count stays 0.
                    resultCount = long.Parse(reader[0].ToString());
                }
                cleanUpSQLConnection();

                if (resultCount > 0)
                {
                    base.errorLevel = eAutoErrorLevel.Verify;
                }
                else
                {
                    base.errorLevel = eAutoErrorLevel.Information;
                }

				// n0 adds group separators and no decimals in the current culture, so 1250 becomes
				// "1,250" under en-US.
				base.testResults = string.Format("Potential excessive OG/OV’s due to Asset: {0:n0}", resultCount);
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
