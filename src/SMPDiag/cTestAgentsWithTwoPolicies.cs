/*
 * Counts computers that fall in the targets of more than one enabled item from the two listed item
 * classes, and grades that count. The constructor hands the KB, both queries, a console link, the
 * category and explanatory text to the cAutoDiagnostic base. runTest then runs only the count
 * query over the opened connection and turns its single number into errorLevel and testResults,
 * returning the same instance.
 */
using System;
using System.Data.SqlClient;

namespace SMPDiag
{
    class cTestAgentsWithTwoPolicies : cAutoDiagnostic
    {
        public cTestAgentsWithTwoPolicies()
        {
            setKB("HOWTO45150");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            setConsoleLinkItemGuid(new Guid("0e1f8e1a-a5c4-4ea0-8f6b-b641bd49b605"));
            category = eTestCategory.SMP;
            setAdditionalTestInfo("Each SMP agent policy should apply to a unique set of agents.  Agents should not have two SMP agent polices applying to them.\r\n            \r\nThis is checking to see if any agent exists in two difference Configuration policies");
        }

        /// <summary>
        /// Holds the count from the last run; each run overwrites it because the count query always
        /// returns one row.
        /// </summary>
        long countAgent = 0;

        /// <summary>
        /// The inner query groups target memberships by resource and keeps resources reached by two
        /// or more distinct enabled items; the outer count(*) then gives one row with one column,
        /// which runTest reads by position.
        /// </summary>
        const string SQlQuery =
"select  count (*) 'Count of computers in two Agent policies'\r\nfrom (select rtcc.ResourceGuid\r\nfrom Item i\r\n       join ItemClass ic on ic.Guid = i.Guid\r\n       join ItemActive ia on ia.Guid = i.Guid\r\n       join ItemAppliesTo iat on iat.ItemGuid = i.Guid\r\n       join ResourceTargetMembershipCache rtcc on rtcc.ResourceTargetGuid = iat.ResourceTargetGuid\r\nwhere ia.Enabled = 1\r\n       and ic.ClassGuid in ('E1F1BB3B-D942-487C-AA3B-0DA891488FF2', '980DA611-A927-40C2-AE97-331F7E88CB53')\r\ngroup by rtcc.ResourceGuid\r\nhaving COUNT (distinct i.Guid) > 1) a";

        const string detailsSQlQuery =
"select distinct vc.Name as 'Computer Name', count (i.Guid) 'Number of policies'\r\nfrom Item i\r\n       join ItemClass ic on ic.Guid = i.Guid\r\n       join ItemActive ia on ia.Guid = i.Guid\r\n       join ItemAppliesTo iat on iat.ItemGuid = i.Guid\r\n       join ResourceTargetMembershipCache rtcc on rtcc.ResourceTargetGuid = iat.ResourceTargetGuid\r\n       join vRM_Computer_Item vc on vc.Guid = rtcc.ResourceGuid\r\nwhere ia.Enabled = 1\r\n       and ic.ClassGuid in ('E1F1BB3B-D942-487C-AA3B-0DA891488FF2', '980DA611-A927-40C2-AE97-331F7E88CB53')\r\ngroup by vc.Name\r\nhaving COUNT (distinct i.Guid) > 1";

        override internal cAutoDiagnostic runTest()
        {
            try
            {
                openSQLConnection();
                command.CommandText = SQlQuery;
                reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // The count arrives as the first column; parsing its text means a non-numeric
                    // value throws and lands in the catch below.
                    countAgent = Int64.Parse(reader[0].ToString());
                }
                cleanUpSQLConnection();
                // Any computer in two policies is enough to ask for action; zero means
                // informational only.
                if (countAgent > 0)
                {
                    errorLevel = eAutoErrorLevel.Action;
                }
                else
                {
                    errorLevel = eAutoErrorLevel.Information;
                }

                // n0 adds group separators and no decimals, so 1234 shows as "1,234" under an
                // English culture.
                testResults = string.Format("Agents with more than one 'Targeted Agent Settings': {0:n0}", countAgent);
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
