using System;
using System.Linq;

namespace SMPDiag
{
    /// <summary>
    /// This test is checking for Software Update Plugin policies that
    /// have a 'Run (Other than agent default)' and 'Allow immediate restart
    /// if required' settings that are not set to 'Default'.
    /// </summary>
    class cTestPatchSUAPoliciesNotDefault : cAutoDiagnostic
    {
        private const string SQlQuery =
    @"select 'Policies with settings defined outside of the default: ' + cast (COUNT (distinct a.Guid) as nvarchar (50)) as 'Summary', COUNT (distinct a.Guid)
       from 
             (
                    select 
                            i.Guid
                           ,CAST (State as xml).value('(item/softwareBulletinPolicy/installOption)[1]', 'nvarchar (200)') as 'Run (Other than agent default)'
                           ,CAST (State as xml).value('(item/softwareBulletinPolicy/rebootOption)[1]', 'nvarchar (200)') as 'Allow immediate restart if required'
                    from Item i
                    join ItemClass ic on ic.Guid = i.Guid
                    join ItemActive ia on ia.Guid = i.Guid
                    where ic.ClassGuid = '49FE4304-E09D-4382-9026-715868FFB856'
                    and ia.Enabled = 1
             ) a
       where a.[Allow immediate restart if required] <> 'Default' or a.[Run (Other than agent default)] <> 'Default'
";

        private const string detailsSQlQuery =
            @"select *
       from 
             (
                    select 
                            i.Name
                           ,CAST (State as xml).value('(item/softwareBulletinPolicy/installOption)[1]', 'nvarchar (200)') as 'Run (Other than agent default)'
                           ,CAST (State as xml).value('(item/softwareBulletinPolicy/rebootOption)[1]', 'nvarchar (200)') as 'Allow immediate restart if required'
                          ,case when ia.Enabled = 1 then 'True' else 'False' end as 'Status'
                    from Item i
                    join ItemClass ic on ic.Guid = i.Guid
                    join ItemActive ia on ia.Guid = i.Guid
                    where ic.ClassGuid = '49FE4304-E09D-4382-9026-715868FFB856'
             ) a
       where a.[Allow immediate restart if required] <> 'Default' or a.[Run (Other than agent default)] <> 'Default'
";
        /// <summary>
        /// This test is checking for Software Update Plugin policies that
        /// have a 'Run (Other than agent default)' and 'Allow immediate restart
        /// if required' settings that are not set to 'Default'.
        /// </summary>
        public cTestPatchSUAPoliciesNotDefault()
        {
            setKB("HOWTO56242");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.PATCH;
            setConsoleLinkItemGuid(new Guid("21c32410-ed2c-4bf4-80fb-b1a72a0e5aba"));
        }

        /// <summary>
        /// Runs the 'Run (Other than agent default)' and 
        /// 'Allow immediate restart if required' tests and sets errorLevel 
        /// based on this data
        /// </summary>
        internal override cAutoDiagnostic runTest()
        {
            try
            {
                openSQLConnection();
                command.CommandText = SQlQuery;
                reader = command.ExecuteReader();
                while (reader.Read())
                {
                    long number = long.Parse(reader[1].ToString());
                    errorLevel = (number>0) ? eAutoErrorLevel.Action : eAutoErrorLevel.Information;
                    testResults = reader["summary"].ToString();
                    break;
                }
                cleanUpSQLConnection();
            }
            catch (Exception e)
            {
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = String.Format("Unable to complete this test: \"{0}\" {1}", this.ToString(), e.Message);
            }
            return this;
        }
    }
}
