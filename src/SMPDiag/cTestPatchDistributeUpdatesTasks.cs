using System;
using System.Linq;

namespace SMPDiag
{
    /// <summary>
    /// The "Distribute Software Updates" task is responsible for downloading
    /// updates and metadata to the Notification Server.
    /// 
    /// This test is checking how many "Distribute Software Updates" tasks are
    /// currently running. It is recommended that only 1 (at most 2) tasks
    /// are running this task at any one time.
    /// </summary>
    class cTestPatchDistributeUpdatesTasks : cAutoDiagnostic
    {
        private const string SQlQuery = 
@"
      select 'Currently Running ''Distribute Software Updates'' Tasks: ' + CAST (COUNT (ti.TaskInstanceGuid) AS NVARCHAR (20)) AS 'Summary', 
      case 
            when COUNT (ti.TaskInstanceGuid) > 5 and COUNT (ti.TaskInstanceGuid) < 50 then 1
            when COUNT (ti.TaskInstanceGuid) <= 5 then 2
            when COUNT (ti.TaskInstanceGuid) >= 50 then 0
      end
      as 'errorlevel'
      from Item i
            join ItemVersions iv on iv.ItemGuid = i.Guid
            join Evt_Task_Instances ti on ti.TaskVersionGuid = iv.VersionGuid
      where i.Guid = '99b6a96a-f0a2-40fa-88bb-9ddfa97b4ddf'
            and ti.EndTime is null ";

        private const string detailsSQlQuery = 
@"select 
             ti.TaskName
            ,cast (ti.StartTime as nvarchar(111)) as 'Start Time'
            ,[Status] = 
                  case 
                        When ti.InstanceStatus = 1 then 'Running'
                        when ti.InstanceStatus = 2 then 'Completed'
                        when ti.InstanceStatus = 3 then 'Failed'
                        when ti.InstanceStatus = 4 then 'Stop Requested'
                  End
      from Item i
            join ItemVersions iv on iv.ItemGuid = i.Guid
            join Evt_Task_Instances ti on ti.TaskVersionGuid = iv.VersionGuid
      where i.Guid = '99b6a96a-f0a2-40fa-88bb-9ddfa97b4ddf'
            and ti.EndTime is null ";
        /// <summary>
        /// The "Distribute Software Updates" task is responsible for downloading
        /// updates and metadata to the Notification Server.
        /// 
        /// This test is checking how many "Distribute Software Updates" tasks are
        /// currently running. It is recommended that only 1 (at most 2) tasks
        /// are running this task at any one time.
        /// </summary>
        public cTestPatchDistributeUpdatesTasks()
        {
            setKB("HOWTO63743");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.PATCH;
            setConsoleLinkItemGuid(new Guid("99b6a96a-f0a2-40fa-88bb-9ddfa97b4ddf"));
        }

        /// <summary>
        /// Calculates how many tasks are currently running and sets the 
        /// error level based on the number of these tasks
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
                    errorLevel = (eAutoErrorLevel)int.Parse(reader["errorLevel"].ToString());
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
