/*
 * Counts, over the last seven days, pairs where a scheduled event of an item in either of two item
 * classes started before a problem run of one task item on the same day, and turns that count into
 * a severity. A problem run is one with no EndTime, a run longer than 480 minutes, or
 * InstanceStatus 3. The summary query returns the message and the level. runTest copies its single
 * row onto errorLevel and testResults. The details query lists each matching pair and is only
 * registered with the base class.
 */
using System;
using System.Linq;

namespace SMPDiag
{
    class cTestPatchReplicationPMIOverlap : cAutoDiagnostic
    {
        public cTestPatchReplicationPMIOverlap()
        {
            setKB("HOWTO83929");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            // The console link points to the same task item the PMI subquery filters on.
            setConsoleLinkItemGuid(new Guid("c27dbb50-6ddf-4125-87c1-d8f5b588491d"));
            category = eTestCategory.PATCH;
        }

        /// <summary>
        /// The outer WHERE keeps pairs on the same Run Day whose event started before the PMImport
        /// instance started. COUNT counts pairs, so one event matching two runs counts twice. Zero
        /// pairs give errorlevel 2, one gives 1, and more give 0. For example, two pairs yield
        /// 'PMImport Overlapping Replication: 2' at level 0.
        /// </summary>
        const string SQlQuery =
" select 'PMImport Overlapping Replication: ' + CAST (COUNT (replicated.Name) AS NVARCHAR (20)) AS 'Summary', \r\n      case \r\n            when COUNT (replicated.Name) = 1 then 1\r\n            when COUNT (replicated.Name) > 1 then 0\r\n            else 2\r\n      end\r\n      as 'errorlevel'\r\nfrom \r\n      (    \r\n            select CAST (ti.EndTime as nvarchar (11)) 'Run Day', ti.StartTime, isnull (ti.EndTime, GETDATE ()) 'EndTime'\r\n            from Item i\r\n                  join ItemReference ir on ir.ChildItemGuid = i.Guid\r\n                  join Item sched on sched.Guid = ir.ParentItemGuid\r\n                  left join ItemVersions iv on iv.ItemGuid = i.Guid\r\n                  left join Evt_Task_Instances ti on ti.TaskVersionGuid = iv.VersionGuid\r\n            where i.Guid = 'c27dbb50-6ddf-4125-87c1-d8f5b588491d'--Import Patch Data for Windows\r\n                  and ti.StartTime > GETDATE () - 7\r\n                  and (ti.EndTime is null \r\n                        or DATEDIFF (MINUTE, ti.StartTime, ti.EndTime) > 480\r\n                        or ti.InstanceStatus = 3)\r\n      ) PMI\r\njoin \r\n      (\r\n      select distinct i.Name, isnull (CAST (ese.StartTime as nvarchar(11)), GETDATE()) 'Run Day', isnull (ese.StartTime, GETDATE ()) 'Start Time'\r\n      from Item i\r\n      left join [Evt_NS_Scheduled_Event] ese on ese.ItemGuid = i.Guid\r\n      join ItemClass ic on ic.Guid = i.Guid\r\n            and ic.ClassGuid in ('F31891AF-BA0B-4D8E-A835-ED77B43BE249', '8CEBBF39-B300-4D49-9486-2BF433A606C5')\r\n      where ese.StartTime > GETDATE () - 7\r\n            and ic.ClassGuid = (case when CAST (State as xml).value ('(/item/scheduling/enabled)[1]', 'NVARCHAR(100)') = 'True' then 'F31891AF-BA0B-4D8E-A835-ED77B43BE249' \r\n            else '8CEBBF39-B300-4D49-9486-2BF433A606C5' end)\r\n      ) replicated on replicated.[Run Day] = pmi.[Run Day]\r\nwhere replicated.[Start Time] < pmi.EndTime\r\n      and pmi.StartTime > replicated.[Start Time]";

        /// <summary>
        /// Both queries share these subqueries. PMI keeps only instances whose item is a child in
        /// some ItemReference row. Its Run Day is EndTime cast to 11 characters, which is month,
        /// day and year under SQL Server's default conversion, so an instance without EndTime gets
        /// a NULL Run Day and joins nothing. The replicated side requires, for each item, the first
        /// class GUID when its State XML scheduling/enabled is 'True' and the second one otherwise.
        /// </summary>
        const string detailsSQlQuery =
" select pmi.[Run Day], pmi.[PMImport Start Time], pmi.[PMImport End Time], replicated.Name, replicated.[Replication Start Time]\r\nfrom \r\n      (    \r\n            select CAST (ti.EndTime as nvarchar (11)) 'Run Day', ti.StartTime as 'PMImport Start Time', isnull (ti.EndTime, GETDATE ()) 'PMImport End Time'\r\n            from Item i\r\n                  join ItemReference ir on ir.ChildItemGuid = i.Guid\r\n                  join Item sched on sched.Guid = ir.ParentItemGuid\r\n                  left join ItemVersions iv on iv.ItemGuid = i.Guid\r\n                  left join Evt_Task_Instances ti on ti.TaskVersionGuid = iv.VersionGuid\r\n            where i.Guid = 'c27dbb50-6ddf-4125-87c1-d8f5b588491d'--Import Patch Data for Windows\r\n                  and ti.StartTime > GETDATE () - 7\r\n                  and (ti.EndTime is null \r\n                        or DATEDIFF (MINUTE, ti.StartTime, ti.EndTime) > 480\r\n                        or ti.InstanceStatus = 3)\r\n      ) PMI\r\njoin \r\n      (\r\n      select distinct i.Name, isnull (CAST (ese.StartTime as nvarchar(11)), GETDATE()) 'Run Day', isnull (ese.StartTime, GETDATE ()) 'Replication Start Time'\r\n      from Item i\r\n      left join [Evt_NS_Scheduled_Event] ese on ese.ItemGuid = i.Guid\r\n      join ItemClass ic on ic.Guid = i.Guid\r\n            and ic.ClassGuid in ('F31891AF-BA0B-4D8E-A835-ED77B43BE249', '8CEBBF39-B300-4D49-9486-2BF433A606C5')\r\n      where ese.StartTime > GETDATE () - 7\r\n            and ic.ClassGuid = (case when CAST (State as xml).value ('(/item/scheduling/enabled)[1]', 'NVARCHAR(100)') = 'True' then 'F31891AF-BA0B-4D8E-A835-ED77B43BE249' \r\n            else '8CEBBF39-B300-4D49-9486-2BF433A606C5' end)\r\n      ) replicated on replicated.[Run Day] = pmi.[Run Day]\r\nwhere replicated.[Replication Start Time] < pmi.[PMImport End Time]\r\n      and pmi.[PMImport Start Time] > replicated.[Replication Start Time]";


        override internal cAutoDiagnostic runTest()
        {
            try
            {
                openSQLConnection();
                command.CommandText = SQlQuery;
                reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // The aggregate always yields one row, so the loop body runs once. The level
                    // number maps directly onto eAutoErrorLevel.
                    errorLevel = (eAutoErrorLevel)Int32.Parse(reader["errorLevel"].ToString());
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
