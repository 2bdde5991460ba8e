/*
 * Checks a fixed set of patch-related targets, plus one filter, for having no members or stale
 * membership data. The summary SQL counts the empty items and derives an error level from that
 * count and the newest update time among them. runTest casts the level to eAutoErrorLevel and
 * keeps the summary text. detailsSQlQuery returns the same empty items by name for drill-down.
 */
using System;

namespace SMPDiag
{
    class cTestPatchFilterTargetMembership :cAutoDiagnostic
    {
        /// <summary>
        /// The derived table keeps each listed GUID that has no membership cache rows; the right
        /// join makes items with no cache entries appear with a count of 0. For the filter, it also
        /// keeps the Collection row when CollectionMembership is empty. An item with no cache rows
        /// at all has a NULL MAX(rtmc.LastUpdated), which leaves the age tests to the Collection's
        /// LastUpdated. With no empty items, COUNT is 0 and the date is NULL, so the level is 2.
        /// One item last updated 10 days ago gives 1, and two items give 0.
        /// </summary>
        const string SQlQuery =
            "select 'Patch Targets\\Filters with 0 Membership: ' + cast (COUNT (*) as nvarchar (20)) as 'Summary' " +
            "\r\n            ,case " +
            "\r\n            when COUNT (*) > 1 or max (a.[Last Updated]) < GETDATE () - 30 then 0" +//a month is a 'bad' level
            "\r\n            when COUNT (*) = 1 or max (a.[Last Updated]) < GETDATE () - 7 then 1" +//less than a week is 'a' level
            "\r\n            else 2" +
            "\r\n      end" +
            "\r\n      as 'errorlevel'" +
            "\r\nfrom" +
            "\r\n      (" +
            "\r\n            select i.Guid, MAX (rtmc.LastUpdated) as 'Last Updated'" +
            "\r\n            from ResourceTargetMembershipCache rtmc" +
            "\r\n            right join Item i on i.Guid = rtmc.ResourceTargetGuid" +
            "\r\n            where i.Guid in" +
            "\r\n            ('2329b62c-61fb-4be4-ad63-f8cc6d433dd6',--Default Filter for Software Update Plug-in Policy" +
            "\r\n            '96F806F1-D46D-47AA-BB40-2E2E5EFBF4C3',--All Computers without Software Update Plug-in Installed Target" +
            "\r\n            '3a264bc7-52f6-4197-acb9-f179aef5e7f0',--Default Software Update Plug-in Policy Target" +
            "\r\n            '7c8fca03-3b41-4a82-a936-fd632b2edcda',--All Computers with Software Update Plug-in Installed Target" +
            "\r\n            '9E95B894-FC55-4C66-98D0-90C6403EEE2B',--All Computers requiring Software Update Plug-in Upgrade Target" +
            "\r\n            '0F197453-DEC5-4DE3-8EAD-2F4C9F736225',--Windows Computers without Software Update Plug-in Installed Target" +
            "\r\n            'f74f662b-f586-457a-9a2e-804cc8f347e5',--Windows Computers with Software Update Plug-in Installed Target" +
            "\r\n            'aceb8e20-0901-4f54-8571-87cbcb8f3d7c')--Windows Computers Requiring Software Update Plug-in Upgrade Target" +
            "\r\n            group by i.Guid" +
            "\r\n            having COUNT (rtmc.ResourceGuid) = 0" +
            "\r\n" +
            "\r\n            union" +
            "\r\n" +
            "\r\n            select i.Guid, MAX (c.LastUpdated)" +
            "\r\n            from CollectionMembership rtmc" +
            "\r\n            right join [Collection] c on c.Guid = rtmc.CollectionGuid" +
            "\r\n            join Item i on i.Guid = c.Guid" +
            "\r\n            where c.Guid in" +
            "\r\n            ('2329b62c-61fb-4be4-ad63-f8cc6d433dd6')--Default Filter for Software Update Plug-in Policy" +
            "\r\n            group by i.Guid" +
            "\r\n            having COUNT (rtmc.ResourceGuid) = 0" +
            "\r\n      ) a";

        /// <summary>
        /// Runs the same two unioned selects grouped by item name, also returning the member count
        /// (0 for every row kept) and the latest update time of each empty target or filter.
        /// </summary>
        const string detailsSQlQuery =
            "select *" +
            "\r\nfrom " +
            "\r\n      (" +
            "\r\n            select i.Name as 'Target\\Filter', COUNT (rtmc.ResourceGuid) 'Count', MAX (rtmc.LastUpdated) as 'Last Updated'" +
            "\r\n            from ResourceTargetMembershipCache rtmc" +
            "\r\n            right join Item i on i.Guid = rtmc.ResourceTargetGuid" +
            "\r\n            where i.Guid in" +
            "\r\n            ('2329b62c-61fb-4be4-ad63-f8cc6d433dd6',--Default Filter for Software Update Plug-in Policy" +
            "\r\n            '96F806F1-D46D-47AA-BB40-2E2E5EFBF4C3',--All Computers without Software Update Plug-in Installed Target" +
            "\r\n            '3a264bc7-52f6-4197-acb9-f179aef5e7f0',--Default Software Update Plug-in Policy Target" +
            "\r\n            '7c8fca03-3b41-4a82-a936-fd632b2edcda',--All Computers with Software Update Plug-in Installed Target" +
            "\r\n            '9E95B894-FC55-4C66-98D0-90C6403EEE2B',--All Computers requiring Software Update Plug-in Upgrade Target" +
            "\r\n            '0F197453-DEC5-4DE3-8EAD-2F4C9F736225',--Windows Computers without Software Update Plug-in Installed Target" +
            "\r\n            'f74f662b-f586-457a-9a2e-804cc8f347e5',--Windows Computers with Software Update Plug-in Installed Target" +
            "\r\n            'aceb8e20-0901-4f54-8571-87cbcb8f3d7c')--Windows Computers Requiring Software Update Plug-in Upgrade Target" +
            "\r\n            group by i.Name" +
            "\r\n            having COUNT (rtmc.ResourceGuid) = 0" +
            "\r\n" +
            "\r\n            union" +
            "\r\n" +
            "\r\n            select i.Name, COUNT (rtmc.ResourceGuid), MAX (c.LastUpdated)" +
            "\r\n            from CollectionMembership rtmc" +
            "\r\n            right join [Collection] c on c.Guid = rtmc.CollectionGuid" +
            "\r\n            join Item i on i.Guid = c.Guid" +
            "\r\n            where c.Guid in" +
            "\r\n            ('2329b62c-61fb-4be4-ad63-f8cc6d433dd6')--Default Filter for Software Update Plug-in Policy" +
            "\r\n            group by i.Name" +
            "\r\n            having COUNT (rtmc.ResourceGuid) = 0" +
            "\r\n      ) a";

        /// <summary>
        /// Hands both queries, the KB reference and the PATCH category to the base class; runTest
        /// itself executes only the summary query.
        /// </summary>
        public cTestPatchFilterTargetMembership()
        {
            setKB("TECH142535");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.PATCH;
            setAdditionalTestInfo("There are several key Filters and Targets used by patch that need to be updated.  If any of these have gotten into a state where they are no longer being updated or have zero members patching will be adversely affected.");
        }

        internal override cAutoDiagnostic runTest()
        {
            try
            {
                openSQLConnection();
                command.CommandText = SQlQuery;
                reader = command.ExecuteReader();

                // The summary query aggregates without GROUP BY, so it yields a single row. The
                // lookups 'errorLevel' and 'summary' match the aliases 'errorlevel' and 'Summary'
                // only through name matching that ignores case.
                while (reader.Read())
                {
                    //Record the first record's error level and string if there are multiple 'servers' in the environment.
                    errorLevel = (eAutoErrorLevel)int.Parse(reader["errorLevel"].ToString());
                    testResults = reader["summary"].ToString();
                    break;
                }
                cleanUpSQLConnection();
            }
            catch (Exception e)
            {
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = string.Format("Unable to complete this test: \"{0}\" {1}", this.ToString(), e.Message);
            }

            return this;
        }
    }
}
