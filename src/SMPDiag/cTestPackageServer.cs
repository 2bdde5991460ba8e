/*
 * Counts package servers whose share of packages in Ready status is below 95%. The summary query
 * maps each package status to 1 or 0 for servers linked to a package service by the given
 * association type. It groups those rows per server and keeps only the servers whose ratio is
 * below .95. runTest reads the single number returned into resultCount, which chooses Action when
 * above zero or Information otherwise. The details query gives each low server's per-status
 * package counts.
 */
using System;
using System.Windows.Forms;

namespace SMPDiag {
    class cTestPackageServer : cAutoDiagnostic {
        #region SQL Statements
        /// <summary>
        /// COUNT(distinct PkgSvrId) within a group is always 1, so SUM counts the servers, and
        /// ISNULL turns the empty case into 0. The .0001 offset decides the boundary: 19 ready of
        /// 20 gives 19.0001/20 = 0.950005, which is not flagged, while 18 of 20 gives 0.900005,
        /// which is flagged.
        /// </summary>
        const string SQlQuery =
@"--Count of Package servers less than 95% ready.  Summary Report
select ISNULL (SUM (b.Counts), 0)
from 
      (   
            select COUNT (distinct a.PkgSvrId)  'Counts'
            from 
                  (    
                        select sp.PkgSvrId, case when sp.Status = 'Ready' then 1 else 0 end as 'Status'
                        from SWDPackageServer sp
                        join ResourceAssociation ra on ra.ChildResourceGuid = sp.PkgSvrId
                        and ra.ResourceAssociationTypeGuid = '5F00E96B-93F3-41F0-94A7-7DBBB8AEF841'--Site Service To Computer
                        join vRM_PackageService ps on ps.Guid = ra.ParentResourceGuid
                  ) a
            group by a.PkgSvrId
            having cast (sum (a.Status) + .0001 as float) / cast (COUNT (a.Status) as float)  < .95
      ) b";
       
        /// <summary>
        /// Each status column is a conditional COUNT. Unknown counts statuses outside the listed
        /// set. The HAVING keeps servers whose ready percentage, rounded to two places, is below
        /// 95. ORDER BY 1 sorts by server name.
        /// </summary>
        const string detailsSQlQuery =
@"select  
       vc.Name
      --(select name from vrm_computer_item vc2 where sp.PkgSvrId =  vc2.Guid)
      ,COUNT (sp.Status) as [Total Packages]
      ,cast(round (cast ((CASE WHEN count (case when sp.status <> 'Ready' then 1 end) = 0 then 1 else count (case when sp.status = 'Ready' then 1 end) end) as float) / cast (COUNT (sp.Status) as float) * 100 ,2) as nvarchar) +'%'  as [Percent Ready] 
      ,count (case when sp.status = 'Ready' then 1 end) AS 'Ready'
      ,count (case when sp.status = 'Not Ready' then 1 end) AS 'Not Ready'
      ,count (case when sp.status = 'Invalid Package' then 1 end) AS 'Invalid Package'
      ,count (case when sp.status = 'Updated Package' then 1 end) AS 'Updated Package'
      ,count (case when sp.status = 'New Package' then 1 end) AS 'New Package'
      ,COUNT (case when sp.Status = 'Codebase Disabled' then 1 end) AS 'Codebase Disabled'
--    ,COUNT (case when sp.Version <> swdp.[Package Version] then 1 end) 'Version Missmatch'
      ,COUNT (case when sp.Status not IN ('Invalid Package','Updated Package','New Package','Codebase Disabled','Not Ready','Ready','Invalid Package') then 1 end) AS 'Unknown'
from SWDPackageServer sp
join vRM_Computer_Item vc on vc.Guid = sp.PkgSvrId
join ResourceAssociation ra on ra.ChildResourceGuid = vc.Guid
      and ra.ResourceAssociationTypeGuid = '5F00E96B-93F3-41F0-94A7-7DBBB8AEF841'--Site Service To Computer
join vRM_PackageService ps on ps.Guid = ra.ParentResourceGuid
group by vc.Name
having round (cast ((CASE WHEN count (case when sp.status = 'Ready' then 1 end) = 0 then 0 else count (case when sp.status = 'Ready' then 1 end) end) as float) / cast (COUNT (sp.Status) as float) * 100 ,2) < 95
order by 1";
        #endregion

        /// <summary>
        /// Holds the scalar returned by the summary query.
        /// </summary>
        private Int64 resultCount = 0;
        private String resultText = String.Empty;

        public cTestPackageServer() {
            setKB("HOWTO83906");
            this.baseSQlQuery = SQlQuery;
            this.baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.SMP;
        }

        internal override cAutoDiagnostic runTest() {
            try {
                openSQLConnection();
                this.command.CommandText = SQlQuery;
                this.reader = command.ExecuteReader();

                // An aggregate with no GROUP BY returns exactly one row, so the loop runs once.
                // The SUM value is parsed through its string form.
                while (this.reader.Read()) {
                    this.resultCount = Int64.Parse(this.reader[0].ToString());
                }
                cleanUpSQLConnection();

                // A single low server is enough to raise Action.
                if (this.resultCount > 0) {
                    this.errorLevel = eAutoErrorLevel.Action;
                }
                else {
                    this.errorLevel = eAutoErrorLevel.Information;
                }

                // The same sentence is used for both levels; only errorLevel tells them apart.
                testResults = String.Format(@"Number of package servers with less than 95% package availablity: {0:n0}  ", resultCount);
            }
            catch (Exception Err) {
                this.errorLevel = eAutoErrorLevel.eTestException;
                this.testResults = String.Format(@"Unable to complete this test: ""{0}"" {1}", this.ToString(), Err.Message);
            }           
            return this;
        }
    }
}
