/*
 * Finds enabled software inventory policies that run daily, or that use a weekly trigger whose
 * weekdays attribute is longer than 4 bytes, and reports how many there are. Unlike the other
 * tests here, the SQL itself builds the summary text and the error level, and runTest only copies
 * both from the first row. The detail query applies the same filter and returns each policy's name
 * and schedule trigger.
 */
using System;
using System.Data.SqlClient;

namespace SMPDiag
{
    class cTestDailySoftwareInventory : cAutoDiagnostic
    {
        /// <summary>
        /// There are two rules. Agent inventory config policies match on a Daily schedule or on a
        /// weekly trigger whose weekdays value is longer than 4 bytes. Offline task policies match
        /// the same way, but only when a referenced version's state has chkWinArpULM set to
        /// 'checked'. The left joins keep items that have no referenced versions, and
        /// COUNT(distinct) keeps the extra version rows from counting one policy twice.
        /// </summary>
        private const string SQlQuery = 
@" select 'Software Inventories being run daily: ' + cast (COUNT (distinct i.Guid) as varchar (20)) as 'Summary' 
            ,case 
            when COUNT (distinct i.Guid) > 0 then 1
            else 2
      end
      as 'errorlevel'
from Item i
join ItemActive ia on ia.Guid = i.Guid
      and ia.Enabled = 1
join ItemClass ic on ic.Guid = i.Guid
      and ic.ClassGuid in ('016928AB-F4E1-429E-9EED-5F81217E36E9'--Altiris.Inventory.Policies.OfflineClientTaskPolicy
                                    ,'6D9053C6-0FC3-4D1B-9C27-5BFC60FC82C7')--Altiris.SoftwareManagement.Policies.SMFAgentInventoryConfig
left join ItemReference ir on ir.ParentItemGuid = i.Guid 
left join ItemVersions iv on iv.ItemGuid = ir.ChildItemGuid
left join ItemVersionData ivd on ivd.VersionGuid = iv.VersionGuid
where  
	(
		(
			i.State like '%Daily%' and ic.ClassGuid = '6D9053C6-0FC3-4D1B-9C27-5BFC60FC82C7'
		) 
	or 
		(
			i.State like '%Weekly%' and ic.ClassGuid = '6D9053C6-0FC3-4D1B-9C27-5BFC60FC82C7' and datalength (CAST (i.State as xml).value ('(item/ScheduleXml/schedule/trigger/@weekdays)[1]', 'varchar(20)')) > 4
		)
	)
or 
	( 
		(
			CAST (ivd.State as xml).value('(vItem/invTaskConfig/task/@chkWinArpULM)[1]', 'varchar (50)') = 'checked'
		)
	and 
		(
			(
				i.State like '%Daily%' and ic.ClassGuid = '016928AB-F4E1-429E-9EED-5F81217E36E9'
			) 
		or 
			(
				i.State like '%Weekly%' and ic.ClassGuid = '016928AB-F4E1-429E-9EED-5F81217E36E9' and datalength (CAST (i.State as xml).value ('(item/registeredTasks/trigger/task/scheduleXml/schedule/trigger/@weekdays)[1]', 'varchar(20)')) > 4
			)
		)
	)";
        /// <summary>
        /// Shows each matching policy's name with its trigger XML fragment, read from the path that
        /// fits its class and cut to 1000 characters by the varchar cast.
        /// </summary>
        private const string detailsSQlQuery = 
@" select distinct
	 i.Name 
	,case 
		when ic.ClassGuid = '016928AB-F4E1-429E-9EED-5F81217E36E9'--Altiris.Inventory.Policies.OfflineClientTaskPolicy
		then cast (CAST (i.State as xml).query ('/item/registeredTasks/trigger/task/scheduleXml/schedule/trigger') AS varchar (1000))
		when ic.ClassGuid = '6D9053C6-0FC3-4D1B-9C27-5BFC60FC82C7'--Altiris.SoftwareManagement.Policies.SMFAgentInventoryConfig
		then cast (CAST (i.State as xml).query ('/item/ScheduleXml/schedule/trigger')AS varchar (1000))
		else ''
	 end as 'Schedule'
from Item i
join ItemActive ia on ia.Guid = i.Guid
      and ia.Enabled = 1
join ItemClass ic on ic.Guid = i.Guid
      and ic.ClassGuid in ('016928AB-F4E1-429E-9EED-5F81217E36E9'--Altiris.Inventory.Policies.OfflineClientTaskPolicy
                                    ,'6D9053C6-0FC3-4D1B-9C27-5BFC60FC82C7')--Altiris.SoftwareManagement.Policies.SMFAgentInventoryConfig
left join ItemReference ir on ir.ParentItemGuid = i.Guid 
left join ItemVersions iv on iv.ItemGuid = ir.ChildItemGuid
left join ItemVersionData ivd on ivd.VersionGuid = iv.VersionGuid
where  
	(
		(
			i.State like '%Daily%' and ic.ClassGuid = '6D9053C6-0FC3-4D1B-9C27-5BFC60FC82C7'
		) 
	or 
		(
			i.State like '%Weekly%' and ic.ClassGuid = '6D9053C6-0FC3-4D1B-9C27-5BFC60FC82C7' and datalength (CAST (i.State as xml).value ('(item/ScheduleXml/schedule/trigger/@weekdays)[1]', 'varchar(20)')) > 4
		)
	)
or 
	( 
		(
			CAST (ivd.State as xml).value('(vItem/invTaskConfig/task/@chkWinArpULM)[1]', 'varchar (50)') = 'checked'
		)
	and 
		(
			(
				i.State like '%Daily%' and ic.ClassGuid = '016928AB-F4E1-429E-9EED-5F81217E36E9'
			) 
		or 
			(
				i.State like '%Weekly%' and ic.ClassGuid = '016928AB-F4E1-429E-9EED-5F81217E36E9' and datalength (CAST (i.State as xml).value ('(item/registeredTasks/trigger/task/scheduleXml/schedule/trigger/@weekdays)[1]', 'varchar(20)')) > 4
			)
		)
	)";
        public cTestDailySoftwareInventory()
            : base()
        {
            setKB("TECH205347");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            setConsoleLinkItemGuid(new Guid("1f728dc3-f96b-43c8-8db3-a7aa3f99641e"));
            category = eTestCategory.INVENTORY;
            setAdditionalTestInfo("There is a current known issue where Software Inventory can send a complete instead of a delta when delta is selected. \r\n\r\nIt is checking:\r\n- For policies where delta is selected\r\n- The frequency is daily or multiple days are selected in a weekly schedule");
        }
        internal override cAutoDiagnostic runTest()
        {
            try
            {
                openSQLConnection();
                command.CommandText = SQlQuery;
                reader = command.ExecuteReader();
                // The aggregate query yields one row even when nothing matches, so only the first
                // row is read before the loop exits.
                while (reader.Read())
                {
                    // The SQL's 1 or 2 is cast straight to eAutoErrorLevel, so those numbers must
                    // match that enum's values. The lookup still finds 'errorlevel' and 'Summary'
                    // despite the case difference, because SqlDataReader retries the name without
                    // regard to case.
                    errorLevel = (eAutoErrorLevel)int.Parse(reader["errorLevel"].ToString());
                    testResults = reader["summary"].ToString();
                    break;
                }
                cleanUpSQLConnection();
            }
            catch (Exception e)
            {
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = String.Format("Unable to complete this test: \"{0}\" {1}", ToString(), e.Message);
            }
            return this;
        }
    }
}
