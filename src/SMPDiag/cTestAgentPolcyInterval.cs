/*
 * Counts enabled policy items of two item classes whose stored XML state sets a
 * configuration-request interval outside 3600 to 28799 seconds or a basic inventory interval
 * outside 86400 to 259199 seconds, and grades that count. The constructor hands both queries, the
 * category and the help text to the base class. runTest then opens the base class connection, runs
 * the count query through the shared command and reader, and cleans up before grading. Any
 * exception turns into an eTestException result that carries the test's name and the message.
 */
using System;
using System.Data.SqlClient;

namespace SMPDiag
{
    class cTestAgentPolcyInterval : cAutoDiagnostic
    {
        /// <summary>
        /// Because of the ItemAppliesTo join, the count is per policy-target pair, so one policy
        /// applied to three targets adds three. Both bounds are inclusive, so 3600 seconds passes
        /// and 3599 does not.
        /// </summary>
        private const string SQlQuery =
@"select      COUNT (i.Name)
from Item i
join ItemClass ic on ic.Guid = i.Guid
join ItemActive ia on ia.Guid = i.Guid
join ItemAppliesTo iat on iat.ItemGuid = i.Guid
where ia.Enabled = 1
and ic.ClassGuid in ('E1F1BB3B-D942-487C-AA3B-0DA891488FF2', '980DA611-A927-40C2-AE97-331F7E88CB53')
and 
(cast (i.State as xml).value('(item/clientPolicies/clientPolicy/communications/clientPoliciesRequest/@interval)[1]','NVARCHAR(100)') not between 3600 and 28799--1-8 hours
or cast (i.State as xml).value('(item/clientPolicies/clientPolicy/communications/basicInventory/@interval)[1]','NVARCHAR(100)') not between 86400 and 259199--1-3 days
)";
        /// <summary>
        /// The interval values are divided as integers, so 7200 seconds shows as 120 minutes and
        /// 86400 as 24 hours. The temp table is created and dropped within the same batch.
        /// </summary>
        private const string detailsSQlQuery =
@"select i.Guid, i.Name 'ItemName', CAST (i.State as xml) as 'State', targ.Name as 'Target'
into #Temp
from Item i
join ItemClass ic on ic.Guid = i.Guid
join ItemActive ia on ia.Guid = i.Guid
join ItemAppliesTo iat on iat.ItemGuid = i.Guid
join Item targ on targ.Guid = iat.ResourceTargetGuid
where ia.Enabled = 1
and ic.ClassGuid in ('E1F1BB3B-D942-487C-AA3B-0DA891488FF2', '980DA611-A927-40C2-AE97-331F7E88CB53')

select 
       p.ItemName
      ,p.State.value('(item/clientPolicies/clientPolicy/communications/clientPoliciesRequest/@interval)[1]','NVARCHAR(100)') / 60 AS 'Client update interval(Minutes)'
      ,p.State.value('(item/clientPolicies/clientPolicy/communications/basicInventory/@interval)[1]','NVARCHAR(100)') / 60 / 60 AS 'Basic Inventory (Hours)'
      ,p.Target
      ,p.State
from #Temp p
order by ItemName

drop table #Temp";
        private long resultCount = 0;
        private string resultText = string.Empty;
        public cTestAgentPolcyInterval()
        {
            setKB("DOC4827");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.SMP;
            setConsoleLinkItemGuid(new Guid("0e1f8e1a-a5c4-4ea0-8f6b-b641bd49b605"));
            setAdditionalTestInfo(@"Based on agent count and the number of computers applied to the policy this can vary in severity. Consult 'Altiris™ IT Management Suite 7.1 SP2 from Symantec™ Planning and Implementation Guide' for more details.
            
This is checking the following:
- Are any Agent policies configured to send Basic inventory more often than Daily or more than every 3 days
- Are agents requesting a configuration more often than every hour and not more than every 8 hours");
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
                    // COUNT with no GROUP BY returns exactly one row, so the loop reads a single
                    // value.
                    resultCount = Int64.Parse(reader[0].ToString());
                }
                cleanUpSQLConnection();

                // A single out-of-range policy is enough for Verify, and zero gives Information.
                errorLevel = resultCount > 0 ? eAutoErrorLevel.Verify: eAutoErrorLevel.Information;
                testResults = String.Format("Agent policy interval out of recommendations: {0:n0}  ", resultCount);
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
