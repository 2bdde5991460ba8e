/*
 * Finds software updates associated with a bulletin that a patch policy references but that the
 * policy itself does not advertise. The SQL decides both the summary text and the error level.
 * Both queries first expand each policy's XML bulletin list into a temp table of policy and
 * bulletin pairs. They then full-outer-join what the policies advertise against the
 * bulletin-to-update associations and keep association rows with no advertised match. The count
 * query reduces that to one summary row, which runTest reads; the detail query lists each gap.
 */
using System;

namespace SMPDiag
{
    class cTestPatchPoliciesMissingUpdates : cAutoDiagnostic
    {
        
        /// <summary>
        /// Outline: distinct policy guids go into #TempPolicySet, then the loop takes the lowest
        /// guid, stores its bulletins in #TempBulinPol and deletes that guid until the set is
        /// empty. For each policy, the associatedbulletins child nodes are turned into text,
        /// opening tags are removed, closing tags become commas, and LEFT drops the last comma. So
        /// &lt;associatedbulletin&gt;A&lt;/associatedbulletin&gt;&lt;associatedbulletin&gt;B&lt;/associatedbulletin&gt;
        /// becomes A,B, passed to fnListToTable with a comma. Only the final SELECT returns a
        /// result set.
        /// </summary>
        const string SQlQuery = @" --Table to hold all policies
create Table #TempPolicySet (Guid Uniqueidentifier)
--Table to hold the bulletins associated in the policy set
create table #TempBulinPol (PolGuid Uniqueidentifier, BullGuid Uniqueidentifier)
--Variable to hold the policy guid in the while statement
declare @PolGuid as Uniqueidentifier
--Variable to hold the list of bulletins
declare @BullList as varchar (max)

Insert into #TempPolicySet
select distinct ic.Guid
from ItemClass ic
where ic.ClassGuid = '49FE4304-E09D-4382-9026-715868FFB856'--Patch Software Update Policy set

while exists (select top 1 * from #TempPolicySet)
begin

set @PolGuid = (select top 1 Guid from #TempPolicySet order by 1)
set @BullList = 
      (
            select [BullList] = 
                        left (replace (replace (cast (CAST (i.State as xml).query('/item/softwareBulletinPolicy/associatedbulletins/node()') as nvarchar (max))
                                    , '<associatedbulletin>', ''), '</associatedbulletin>', ','), 
                                    LEN (replace (replace (cast (CAST (i.State as xml).query('/item/softwareBulletinPolicy/associatedbulletins/node()') as nvarchar (max))
                                    , '<associatedbulletin>', ''), '</associatedbulletin>', ','))-1)
            from Item i 
       where i.Guid = @PolGuid)--Patch Software Update Policy set)

insert into #TempBulinPol
select @PolGuid, ltt.nstr
from fnListToTable (@BullList, ',') ltt

delete from #TempPolicySet where Guid = @PolGuid
end


select 'Policies missing available software updates: ' + cast (COUNT (*) as nvarchar (20)) as 'Summary' 
            ,case 
            when COUNT (*) = 1 then 1
            when COUNT (*) > 1 then 0
            else 2
      end
      as 'errorlevel'
from 
        (
               select ic.BullGuid 'Bulletin', substring (vsc.Name, 0, CHARINDEX (' for', vsc.name)) 'Software Update', 'Policy' as 'Type'
               from #TempBulinPol ic
                       join ItemReference ir on ir.ParentItemGuid = ic.PolGuid
                              and ir.Hint = 'swuadvert'
                       join Item vsc on vsc.Guid = ir.ChildItemGuid
        ) a
full outer join 
        (
               select i.Name as 'Policy Name', vsb.Name as 'Bulletin Name', vsb.Guid 'Bulletin', vsc.Name 'Software Update', 'Association' as 'Type'
               from ResourceAssociation ra
                       join ItemActive ia on ia.Guid = ra.ParentResourceGuid
                              and ia.Enabled = 1
                       join vRM_Software_Bulletin_Item vsb on vsb.Guid = ra.ParentResourceGuid
                       join vRM_Software_Component_Item vsc on vsc.Guid = ra.ChildResourceGuid
                       join #TempBulinPol bp on bp.BullGuid = vsb.Guid
                       join Item i on i.Guid = bp.PolGuid
               where ra.ResourceAssociationTypeGuid = '7EEAB03A-839C-458D-9AF2-55DB6B173293'--Software Bulletin To Software Update
        ) b on b.Bulletin = a.Bulletin 
               and a.[Software Update] = b.[Software Update]
where (a.Bulletin is null)
drop table #TempBulinPol
drop table #TempPolicySet";
        
        
        

         /// <summary>
         /// Same loop as the count query, but it returns the unmatched policy, bulletin and update
         /// names in that order. On the advertised side, SUBSTRING from 0 with length CHARINDEX('
         /// for') keeps the text before ' for': for 'X for Y', CHARINDEX is 2 and the result is
         /// 'X'. A name without ' for' becomes empty.
         /// </summary>
         const string detailsSQlQuery = @"--Table to hold all policies
            create Table #TempPolicySet (Guid Uniqueidentifier)

--Table to hold the bulletins associated in the policy set
create table #TempBulinPol (PolGuid Uniqueidentifier, BullGuid Uniqueidentifier)

--Variable to hold the policy guid in the while statement
declare @PolGuid as Uniqueidentifier
--Variable to hold the list of bulletins
declare @BullList as varchar (max)

Insert into #TempPolicySet
select distinct ic.Guid
from ItemClass ic
where ic.ClassGuid = '49FE4304-E09D-4382-9026-715868FFB856'--Patch Software Update Policy set

while exists (select top 1 * from #TempPolicySet)
begin

set @PolGuid = (select top 1 Guid from #TempPolicySet order by 1)

set @BullList = 
      (
            select [BullList] = 
                        left (replace (replace (cast (CAST (i.State as xml).query('/item/softwareBulletinPolicy/associatedbulletins/node()') as nvarchar (max))
                                    , '<associatedbulletin>', ''), '</associatedbulletin>', ','), 
                                    LEN (replace (replace (cast (CAST (i.State as xml).query('/item/softwareBulletinPolicy/associatedbulletins/node()') as nvarchar (max))
                                    , '<associatedbulletin>', ''), '</associatedbulletin>', ','))-1)
            from Item i 
       where i.Guid = @PolGuid)--Patch Software Update Policy set)

insert into #TempBulinPol
select @PolGuid, ltt.nstr
from fnListToTable (@BullList, ',') ltt

delete from #TempPolicySet where Guid = @PolGuid
end


select b.[Policy Name], b.[Bulletin Name], b.[Software Update]--distinct b.Bulletin
from 
        (
               select ic.BullGuid 'Bulletin', substring (vsc.Name, 0, CHARINDEX (' for', vsc.name)) 'Software Update', 'Policy' as 'Type'
               from #TempBulinPol ic
                       join ItemReference ir on ir.ParentItemGuid = ic.PolGuid
                              and ir.Hint = 'swuadvert'
                       join Item vsc on vsc.Guid = ir.ChildItemGuid
        ) a
full outer join 
        (
               select i.Name as 'Policy Name', vsb.Name as 'Bulletin Name', vsb.Guid 'Bulletin', vsc.Name 'Software Update', 'Association' as 'Type'
               from ResourceAssociation ra
                       join ItemActive ia on ia.Guid = ra.ParentResourceGuid
                              and ia.Enabled = 1
                       join vRM_Software_Bulletin_Item vsb on vsb.Guid = ra.ParentResourceGuid
                       join vRM_Software_Component_Item vsc on vsc.Guid = ra.ChildResourceGuid
                       join #TempBulinPol bp on bp.BullGuid = vsb.Guid
                       join Item i on i.Guid = bp.PolGuid
               where ra.ResourceAssociationTypeGuid = '7EEAB03A-839C-458D-9AF2-55DB6B173293'--Software Bulletin To Software Update
        ) b on b.Bulletin = a.Bulletin 
               and a.[Software Update] = b.[Software Update]
where (a.Bulletin is null)
order by 1, 2,3

drop table #TempBulinPol
drop table #TempPolicySet";
        



        public cTestPatchPoliciesMissingUpdates()
        {

           
            setKB("");


            //assign the queries for display
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;

            //assign the test's category
            category = eTestCategory.PATCH;

            setConsoleLinkItemGuid(new Guid("21c32410-ed2c-4bf4-80fb-b1a72a0e5aba"));
            setAdditionalTestInfo("This test is showing updates that are available in the Patch Remediation Center, but are not included in the policies that have been created for the corresponding bulletin.");
           
            
           

        }

        internal override cAutoDiagnostic runTest()
        {

            

            try
            {
                
                openSQLConnection();

                // The script creates and drops its own temp tables and loops internally, so it is
                // sent as a single command text.
                command.CommandText = SQlQuery;

                reader = command.ExecuteReader();

                while (reader.Read())
                {
                    // The SQL sets errorlevel to 1 for exactly one unmatched row, 0 for more than
                    // one and 2 for none, and it is cast straight to eAutoErrorLevel. Example: 3
                    // missing updates give 0 and 'Policies missing available software updates: 3'.
                    // The break keeps only the first row; with no row, both fields keep their
                    // earlier values.
                    errorLevel = (eAutoErrorLevel)int.Parse(reader["errorLevel"].ToString());
                    testResults = (reader["summary"].ToString());
                    break;
                }

                cleanUpSQLConnection();



            }
            catch (Exception ex)
            {
                // Also reached when the errorLevel text is not a number and int.Parse throws.
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = String.Format("Unable to complete this test: \"{0}\" {1}", this.ToString(), ex.Message);
            }




            return this;
        }



    }
}
