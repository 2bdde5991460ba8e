/*
 * Checks whether more than one discovery method has an enabled schedule: Active Directory import,
 * domain discovery and network discovery. The constructor hands the summary and details queries,
 * KB id, category, console link GUID and explanatory text to the cAutoDiagnostic base. runTest
 * opens the base connection and runs the summary query. It turns the first row into errorLevel and
 * testResults, then cleans up so the next test can run. Any exception is reported as
 * eTestException together with its message.
 */
using System;
using System.Linq;


namespace SMPDiag
{
    class cTestADandNDActive : cAutoDiagnostic
    {
        private const string SQlQuery =
@"declare @nd as int
declare @ad as int
declare @rd as int

set @nd = 0
set @ad = 0
set @rd = 0

declare @ADImport as table ([guid] uniqueidentifier, Name nvarchar (250), [state] xml, [Type] nvarchar (100))

insert into @ADImport
select  
	 i.[Guid]
	,i.Name
	,CAST (i.[State] as xml) as 'state'
	,case 
		when ic.ClassGuid = 'B2378265-2779-49E6-998D-8BE620B3D9D9' then 'Active Directory import'
		when ic.ClassGuid = '980DA619-A927-40C2-AE97-331F7E88CB53' then 'Domain Discovery'
	 end
from Item i
join ItemClass ic on ic.[Guid] = i.[Guid]
where 
	(
		ic.ClassGuid = 'B2378265-2779-49E6-998D-8BE620B3D9D9'-- Active Directory
		and 
		CAST (i.[State] as xml).value('(item/import/resourceType/@guid)[1]', 'nvarchar (50)') = '{493435F7-3B17-4C4C-B07F-C23E7AB7781F}'
	)
or (ic.ClassGuid = '980DA619-A927-40C2-AE97-331F7E88CB53')--Domain Discovery

declare @NetDisc as table ([guid] uniqueidentifier, Name nvarchar (250), [state] xml, [Type] nvarchar (100))

insert into @NetDisc
select i.Guid, i.Name, CAST (i2.State as xml), 'Network Discovery'
from Item i
join ItemClass ic on ic.Guid = i.Guid
join ItemReference ir on ir.ChildItemGuid = i.Guid
join Item i2 on i2.Guid = ir.ParentItemGuid
where ic.ClassGuid = 'F1F9F77A-5C4D-47FB-B3CE-CC33A80463DB' 

if exists 
	(
		select distinct i.Name, i.[guid], [Type]
		from @NetDisc i
			cross apply i.[state].nodes('/item/scheduling') as t(c)
		where cast (t.c.query('./enabled') as nvarchar (100)) like '%true%'
	) 
begin
	set @nd = 1
end
		
if exists
	(
		select distinct i.Name, i.[guid], [Type]
		from @ADImport i
		cross apply i.[state].nodes('/item/import/importSchedules/importSchedule') as t(c)
		where cast (t.c.query('./enabled') as nvarchar (100)) like '%true%'
		and [Type] = 'Active Directory import'
	) 
begin 
	set @ad = 1
end

if exists
	(
		select distinct i.Name, i.[guid], [Type]
		from @ADImport i
		cross apply i.[state].nodes('/item/scheduling') as t(c)
		where cast (t.c.query('./enabled') as nvarchar (100)) like '%true%'
		and [Type] = 'Domain Discovery'
	) 
begin 
	set @rd = 1
end


select 'Multiple Discovery methods used: ' + case when SUM (@ad + @nd + @rd) > 1 then 'True' else 'False' end AS 'Summary', 
      case 
            when SUM (@ad + @nd + @rd) > 1 then 1
            else 2
      end
      as 'errorlevel'
";

        /// <summary>
        /// Builds the same two staging tables as the summary query. Instead of flags, it returns
        /// one row (name, guid, type) per item with an enabled schedule, with the three sources
        /// combined by union all.
        /// </summary>
        private const string detailsSQlQuery =
@"declare @ADImport as table ([guid] uniqueidentifier, Name nvarchar (250), [state] xml, [Type] nvarchar (100))

insert into @ADImport
select  
	 i.[Guid]
	,i.Name
	,CAST (i.[State] as xml) as 'state'
	,case 
		when ic.ClassGuid = 'B2378265-2779-49E6-998D-8BE620B3D9D9' then 'Active Directory import'
		when ic.ClassGuid = '980DA619-A927-40C2-AE97-331F7E88CB53' then 'Domain Discovery'
	 end
from Item i
join ItemClass ic on ic.[Guid] = i.[Guid]
where 
	(
		ic.ClassGuid = 'B2378265-2779-49E6-998D-8BE620B3D9D9'-- Active Directory
		and 
		CAST (i.[State] as xml).value('(item/import/resourceType/@guid)[1]', 'nvarchar (50)') = '{493435F7-3B17-4C4C-B07F-C23E7AB7781F}'
	)
or (ic.ClassGuid = '980DA619-A927-40C2-AE97-331F7E88CB53')--Domain Discovery

declare @NetDisc as table ([guid] uniqueidentifier, Name nvarchar (250), [state] xml, [Type] nvarchar (100))

insert into @NetDisc
select i.Guid, i.Name, CAST (i2.State as xml), 'Network Discovery'
from Item i
join ItemClass ic on ic.Guid = i.Guid
join ItemReference ir on ir.ChildItemGuid = i.Guid
join Item i2 on i2.Guid = ir.ParentItemGuid
where ic.ClassGuid = 'F1F9F77A-5C4D-47FB-B3CE-CC33A80463DB' 

select *
from
	(
		select distinct i.Name, i.[guid], [Type]
		from @NetDisc i
			cross apply i.[state].nodes('/item/scheduling') as t(c)
		where cast (t.c.query('./enabled') as nvarchar (100)) like '%true%'
	
	union all
	
		select distinct i.Name, i.[guid], [Type]
		from @ADImport i
		cross apply i.[state].nodes('/item/import/importSchedules/importSchedule') as t(c)
		where cast (t.c.query('./enabled') as nvarchar (100)) like '%true%'
		and [Type] = 'Active Directory import'

	union all
		
		select distinct i.Name, i.[guid], [Type]
		from @ADImport i
		cross apply i.[state].nodes('/item/scheduling') as t(c)
		where cast (t.c.query('./enabled') as nvarchar (100)) like '%true%'
		and [Type] = 'Domain Discovery'
	) a
";
        /// <summary>
        /// Only configures the base object; nothing touches the database until runTest is called.
        /// </summary>
        public cTestADandNDActive()
        {
            setKB("HOWTO5773");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.SMP;
            setConsoleLinkItemGuid(new Guid("4b96d980-2e27-42a0-a055-4c44ea3e40ac"));
            setAdditionalTestInfo(
@"This is checking to see if multiple discovery methods are being used.

If Network Discovery and AD Imports or Network Discovery are both running, duplicates may appear as the computers may be added to the NS database twice");
        }

        /// <summary>
        /// Feeds the fallback summary text; it stays 0 unless the errorLevel column comes back
        /// null.
        /// </summary>
        long resultCount = 0;

        override internal cAutoDiagnostic runTest()
        {
            try
            {
                openSQLConnection();

                command.CommandText = SQlQuery;

                reader = command.ExecuteReader();

                while (reader.Read())
                {
                    // The query's integer is cast straight to eAutoErrorLevel by enum position, so
                    // 1 becomes Verify and 2 becomes Information.
                    if (reader["errorLevel"] != null)
                    {
                        errorLevel = (eAutoErrorLevel)int.Parse(reader["errorLevel"].ToString());
                    }
                    else
                    {
                        resultCount = long.Parse(reader["errorlevel"].ToString());
                        errorLevel = (resultCount > 0 ? eAutoErrorLevel.Verify : eAutoErrorLevel.Information);
                    }

                    if (reader["summary"] != null)
                    {
                        // Yields text such as "Multiple Discovery methods used: True" from the
                        // query's Summary column.
                        testResults = reader["summary"].ToString();
                    }
                    else
                    {
                        testResults = string.Format(": {0:n0}", resultCount);
                    }
                    // The summary query returns a single row, so reading stops after the first
                    // one.
                    break;
                }
                // must cleanUp to allow for next test to run.
                cleanUpSQLConnection();
            }
            catch (Exception e)
            {
                // Any failure while connecting, reading or parsing ends here. testResults then
                // combines this test's ToString text with the exception message.
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = string.Format("Unable to complete this test: \"{0}\" {1}", ToString(), e.Message);
            }
            // Returns the same instance, so the caller reads errorLevel and testResults from it.
            return this;
        }
    }
}
