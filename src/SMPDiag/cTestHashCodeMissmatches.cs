/*
 * Checks whether any computer has inventory hash data recorded without matching inventory rows,
 * and reports it as a diagnostic result. The constructor registers the check's SQL, the details
 * SQL and the category with the cAutoDiagnostic base. runTest then opens the base's connection,
 * runs the check query, and reads back a single flag. It maps that flag to an Action or
 * Information error level and a message. Any exception along the way becomes an eTestException
 * result instead.
 */
using System;
using System.Windows.Forms;

namespace SMPDiag
{
    class cTestHashCodeMissmatches : cAutoDiagnostic
    {
        /// <summary>
        /// Collects inventory data classes with Inv_-prefixed tables tied to the fixed resource
        /// type and to products whose names match the listed patterns, then checks them one table
        /// at a time in DataTableName order. For each table, dynamic SQL inserts a 1 into #Results
        /// when a ResourceUpdateSummary row for that class has RowCount &gt; 0 but no row for the
        /// same resource in the table. The first hit truncates #tempdataclass, ending the loop, so
        /// #Results holds at most one row. For example, with Inv_A and Inv_B where Inv_A has a gap,
        /// Inv_B is never checked.
        /// </summary>
        const string SQlQuery =
        #region SQL Query
@"declare @sql as nvarchar (max)
declare @datatablename as nvarchar (250)
declare @dataclassguid as nvarchar (50)

Create Table #Results (results int)
Create Table #tempdataclass (guid uniqueidentifier, DataTableName nvarchar (250))


insert into #tempdataclass
select
        dc.guid
        ,DataTableName
from ResourceTypeHierarchy rt
        join ResourceTypeDataClass rtdc on rtdc.ResourceTypeGuid = rt.ResourceTypeGuid
        join DataClass dc on dc.Guid = rtdc.ResourceDataClassGuid
        join Item i on i.Guid = dc.Guid
                       and i.ProductGuid in (select Guid from vProduct 
                                                              where Name like 'Altiris Patch Management Solution%' 
                                                                    or Name like 'Inventory Solution'
                                                                    or Name like 'Altiris Inventory%')
where dc.DataTableName like 'Inv_%'
        and rt.BaseResourceTypeGuid = '493435F7-3B17-4C4C-B07F-C23E7AB7781F'--Computer
        order by DataTableName
        
while exists (SELECT top 1 guid from #tempdataclass)

begin

set @datatablename = (select top 1 DataTableName from #tempdataclass order by DataTableName)
set @dataclassguid = (select top 1 guid from #tempdataclass order by DataTableName)

set @sql = '
        insert into #Results
        select top 1 1
        from ResourceUpdateSummary rus
        left join ' + @datatablename + ' itab on itab._ResourceGuid = rus.ResourceGuid
        where rus.InventoryClassGuid = ' + '''' + @dataclassguid + '''' + '
        and itab._ResourceGuid is null
        and rus.[RowCount] > 0'

execute sp_executesql @sql

delete from #tempdataclass where DataTableName = @datatablename

if exists (select top 1 results from #Results)
begin 
        truncate table #tempdataclass
end

end

select * from #Results

drop table #tempdataclass
drop table #Results";
        #endregion

        /// <summary>
        /// Stored as the details query, but every statement in it sits inside a SQL block comment.
        /// When uncommented, it builds one UNION over every matching data table and groups the
        /// unmatched summary rows by data class and product.
        /// </summary>
        const string detailsSQlQuery = 
        #region Query
@"-- This takes too long to run in the SMP diag.  Use the below SQL to get specific results.  
-- Note: Copy and paste below and uncomment lines for details.  This takes 5 to 30 minutes on average to run.
/* 
set TRANSACTION ISOLATION LEVEL READ UNCOMMITTED
declare @solution as nvarchar (250)
--enter the full or partial name of a solution the full name can be gathered from the query above
set @solution = '%' 

select
      dc.guid
      ,dc.Name
      ,DataTableName
into #tempdataclass
from ResourceTypeHierarchy rt
      join ResourceTypeDataClass rtdc on rtdc.ResourceTypeGuid = rt.ResourceTypeGuid
      join DataClass dc on dc.Guid = rtdc.ResourceDataClassGuid
      join Item i on i.Guid = dc.Guid
      join vProduct vp on vp.Guid = i.ProductGuid
where dc.DataTableName like '%'
      and rt.BaseResourceTypeGuid = '493435F7-3B17-4C4C-B07F-C23E7AB7781F'--Computer
      and vp.Name like @solution

declare @osql as nvarchar (max)
set @osql = 
      'select  
             dc.name as DataClassName
            ,dc.DataTableName
            ,count (c.Name) as ComputerName
            ,vp.Name as [Solution]
      from resourceupdatesummary rus 
            join dataclass dc on dc.guid = rus.Inventoryclassguid
            join Item i on i.Guid = dc.Guid
            join vProduct vp on vp.Guid = i.ProductGuid
            join vrm_Computer_Item c on c.Guid = rus.ResourceGuid
            left join 
                  ( '

declare @sql as nvarchar (max)


while exists (select top 1 guid from #tempdataclass)
begin 

declare @datatablename as nvarchar (250)
declare @dataclassguid as nvarchar (50)
set @datatablename = (select top 1 DataTableName from #tempdataclass order by Name)
set @dataclassguid = (select top 1 guid from #tempdataclass order by Name)
if @sql is null set @sql = 'select _resourceGuid, ' + '''' + @dataclassguid + '''' + ' DataClassGuid from ' + @datatablename 

else if @sql is not null set @sql = @sql + ' union select _resourceGuid, ' + '''' + @dataclassguid + '''' + ' from ' + @datatablename  

delete from #tempdataclass where DataTableName = @datatablename

end

insert into #tempdataclass
select
      dc.guid
      ,dc.Name
      ,DataTableName
from ResourceTypeHierarchy rt
      join ResourceTypeDataClass rtdc on rtdc.ResourceTypeGuid = rt.ResourceTypeGuid
      join DataClass dc on dc.Guid = rtdc.ResourceDataClassGuid
      join Item i on i.Guid = dc.Guid
      join vProduct vp on vp.Guid = i.ProductGuid
where dc.DataTableName like '%'
      and rt.BaseResourceTypeGuid = '493435F7-3B17-4C4C-B07F-C23E7AB7781F'
      and vp.Name like @solution

set @osql = @osql + @sql + 
      ' ) a on rus.InventoryClassGuid = a.DataClassGuid 
            and rus.ResourceGuid = a._ResourceGuid
      where rus.[RowCount] > 0
            and rus.InventoryClassGuid in (select guid from #tempdataclass)
            and a._ResourceGuid is null
      group by dc.name, vp.Name, dc.DataTableName
      order by 4, 2 desc, 1'

execute sp_executesql @osql

drop table #tempdataclass
*/
";
        #endregion

        /// <summary>
        /// Holds the last value read from the query, which is 1 when a mismatch was found. It stays
        /// at its current value when the query returns no rows, which is the no-mismatch case.
        /// </summary>
        private Int64 resultCount = 0;

        /// <summary>
        /// Only registers text and settings with the base class. The queries run later, in runTest.
        /// </summary>
        public cTestHashCodeMissmatches() {
            setKB("TECH202934");
            this.baseSQlQuery = SQlQuery;
            this.baseDetailsSQlQuery = detailsSQlQuery;
            this.category = eTestCategory.SMP;
            this.setAdditionalTestInfo(@"When data is sent from an agent to the server there is a process that checks hash codes to verify if the data has changed.  This helps to keep the server from performing work that is not needed.

This test checks:
- The ResourceUpdateSummary table (Hash) against the Inventory tables that would be populated
- Returns results if ResourceUpdateSummary contains data and the corresponding inventory table does not");
        }
        
        internal override cAutoDiagnostic runTest() {
            try
            {
                openSQLConnection();
                this.command.CommandText = SQlQuery;
                // The query's final SELECT returns #Results, which holds either zero rows or one
                // row containing 1.
                this.reader = command.ExecuteReader();

                while (this.reader.Read())
                {
                    // Every row is read and the last value wins. With at most one row, this sets
                    // resultCount to 1 or leaves it unchanged.
                    this.resultCount = Int64.Parse(this.reader[0].ToString());
                }
                cleanUpSQLConnection();


                // Any positive count means at least one data class has summary rows without
                // inventory rows. The output says only that a mismatch exists, not how many or
                // where, because the query stops at the first hit.
                if (this.resultCount > 0)
                {
                    this.errorLevel = eAutoErrorLevel.Action;
                    this.testResults = String.Format(@"Out of date inventory hash codes found.");
                }
                else
                {
                    this.errorLevel = eAutoErrorLevel.Information;
                    this.testResults = String.Format(@"Inventory hash codes match.");
                }
            }
            catch (Exception Err)
            {
                // The message includes this object's ToString() and the exception text, so the
                // failing test can be identified in the output.
                this.errorLevel = eAutoErrorLevel.eTestException;
                this.testResults = String.Format(@"Unable to complete this test: ""{0}"" {1}", this.ToString(), Err.Message);
            }

            return this;
        }
    }
}
