/*
 * Measures how long recurring scheduled tasks run compared with how often they repeat, using the
 * last three days of Evt_NS_Scheduled_Event rows. The summary query builds a temporary table of
 * task intervals and computes each task's average run time as a fraction of its interval. It then
 * maps the worst fraction to a message and a numeric code. runTest takes that single row. The
 * details query rebuilds the same table and lists the tasks whose average run time reaches their
 * interval.
 */
using System;
using System.Linq;

namespace SMPDiag
{
    class cTestScheduledTaskDurations : cAutoDiagnostic
    {
        private const string SQlQuery = "declare @days as int\r\nset @days = 3\r\n\r\nselect distinct \r\n       ISNULL (i.Guid, i2.Guid) as 'Guid'\r\n      ,substring (ISNULL (CAST (i.State as xml).value('(item/scheduling/schedule/trigger/@repetition)[1]', 'nvarchar (250)'), CAST (i2.State as xml).value('(item/scheduling/schedule/trigger/@repetition)[1]', 'nvarchar (250)')), 1, 2) * 60\r\n      + substring (ISNULL (CAST (i.State as xml).value('(item/scheduling/schedule/trigger/@repetition)[1]', 'nvarchar (250)'), CAST (i2.State as xml).value('(item/scheduling/schedule/trigger/@repetition)[1]', 'nvarchar (250)')), 4, 2) as 'Interval'\r\ninto #Temp\r\nfrom \r\n      (\r\n            select distinct e.ItemGuid\r\n            from Evt_NS_Scheduled_Event e\r\n            where e.StartTime > GETDATE () - @days\r\n      ) ese\r\nleft join ItemSchedule isched on isched.ItemGuid = ese.ItemGuid\r\nleft join Item i on i.Guid = isched.ScheduleGuid\r\nleft join Item i2 on i2.Guid = ese.ItemGuid\r\nwhere (CAST (i.State as xml).value('(item/scheduling/schedule/trigger/@type)[1]', 'nvarchar (250)') IN ('Daily', 'Weekly')\r\n      OR CAST (i2.State as xml).value('(item/scheduling/schedule/trigger/@type)[1]', 'nvarchar (250)') IN ('Daily', 'Weekly'))\r\nand (CAST (i.State as xml).value('(item/scheduling/schedule/trigger/@repetition)[1]', 'nvarchar (250)') is not null \r\n      OR CAST (i2.State as xml).value('(item/scheduling/schedule/trigger/@repetition)[1]', 'nvarchar (250)') is not null )\r\n\r\n\r\nselect \r\ncase \r\n            when max (a.Summary) > .8 then 'Schedules are running too close together.'\r\n            when max (a.Summary) > .5 then 'Schedules may be running too close together.'\r\n            else 'Schedules appear to be completing the allotted time.'\r\n      end as 'Summary'\r\n            ,case \r\n            when max (a.Summary) > .8 then 0\r\n            when max (a.Summary) > .5 then 1\r\n            else 2\r\n      end \r\n      as 'errorlevel'\r\nfrom\r\n\t(\r\n\t\tselect cast (AVG (DATEDIFF (MINUTE, ese.StartTime, ese._eventTime)) as float) / cast (t.Interval as float) 'Summary'\r\n\t\tfrom Evt_NS_Scheduled_Event ese\r\n\t\tjoin #Temp t on t.Guid = ese.ItemGuid\r\n\t\tjoin \r\n\t\t\t  (\r\n\t\t\t\t\tselect e.ItemGuid, count (e._id) 'Total Runs' \r\n\t\t\t\t\tfrom Evt_NS_Scheduled_Event e \r\n\t\t\t\t\twhere e.StartTime > GETDATE () - @days\r\n\t\t\t\t\tgroup by e.ItemGuid\r\n\t\t\t  ) e1 on e1.ItemGuid = ese.ItemGuid\r\n\t\twhere ese.StartTime > GETDATE () - @days\r\n\t\tgroup by t.Guid, t.Interval, [Total Runs]\r\n\t) a\r\n\r\ndrop table #Temp";
        /// <summary>
        /// Uses the same #Temp build, then reports per task the share of runs longer than the
        /// interval, the total runs, the average minutes and the interval. Only tasks whose average
        /// is at least the interval are kept. Example: 3 of 10 runs exceeding a 60-minute interval
        /// gives 30.
        /// </summary>
        private const string detailsSQlQuery = "declare @days as int\r\nset @days = 3\r\n\r\nselect distinct \r\n       ISNULL (i.Guid, i2.Guid) as 'Guid'\r\n      ,ISNULL (i.Name, i2.Name) as 'Name'\r\n      ,substring (ISNULL (CAST (i.State as xml).value('(item/scheduling/schedule/trigger/@repetition)[1]', 'nvarchar (250)'), CAST (i2.State as xml).value('(item/scheduling/schedule/trigger/@repetition)[1]', 'nvarchar (250)')), 1, 2) * 60\r\n      + substring (ISNULL (CAST (i.State as xml).value('(item/scheduling/schedule/trigger/@repetition)[1]', 'nvarchar (250)'), CAST (i2.State as xml).value('(item/scheduling/schedule/trigger/@repetition)[1]', 'nvarchar (250)')), 4, 2) as 'Interval'\r\ninto #Temp\r\nfrom \r\n      (\r\n            select distinct e.ItemGuid\r\n            from Evt_NS_Scheduled_Event e\r\n            where e.StartTime > GETDATE () - @days\r\n      ) ese\r\nleft join ItemSchedule isched on isched.ItemGuid = ese.ItemGuid\r\nleft join Item i on i.Guid = isched.ScheduleGuid\r\nleft join Item i2 on i2.Guid = ese.ItemGuid\r\nwhere (CAST (i.State as xml).value('(item/scheduling/schedule/trigger/@type)[1]', 'nvarchar (250)') IN ('Daily', 'Weekly')\r\n      OR CAST (i2.State as xml).value('(item/scheduling/schedule/trigger/@type)[1]', 'nvarchar (250)') IN ('Daily', 'Weekly'))\r\nand (CAST (i.State as xml).value('(item/scheduling/schedule/trigger/@repetition)[1]', 'nvarchar (250)') is not null \r\n      OR CAST (i2.State as xml).value('(item/scheduling/schedule/trigger/@repetition)[1]', 'nvarchar (250)') is not null )\r\n\r\nselect \r\n       t.Name 'Scheduled Task'\r\n      ,round (cast (sum (case when DATEDIFF (MINUTE, ese.StartTime, ese._eventTime) > t.Interval then 1 else 0 end) as float) / cast (e1.[Total Runs] as float) * 100, 2) '% of executions that overlapped'\r\n      ,e1.[Total Runs]\r\n      ,[Average execution time (Minutes)] = AVG (DATEDIFF (MINUTE, ese.StartTime, ese._eventTime))\r\n      ,[Scheduled interval (Minutes)] = cast ((t.Interval) as varchar (20)) \r\nfrom Evt_NS_Scheduled_Event ese\r\njoin #Temp t on t.Guid = ese.ItemGuid\r\njoin \r\n      (\r\n            select e.ItemGuid, count (e._id) 'Total Runs' \r\n            from Evt_NS_Scheduled_Event e \r\n            where e.StartTime > GETDATE () - @days\r\n            group by e.ItemGuid\r\n      ) e1 on e1.ItemGuid = ese.ItemGuid\r\nwhere ese.StartTime > GETDATE () - @days\r\ngroup by t.Name, t.Interval, [Total Runs]\r\nhaving AVG (DATEDIFF (MINUTE, ese.StartTime, ese._eventTime)) >= t.Interval\r\norder by 1 desc \r\n\r\ndrop table #Temp";

        public cTestScheduledTaskDurations()
        {
            setKB("");
            this.baseSQlQuery = SQlQuery;
            this.baseDetailsSQlQuery = detailsSQlQuery;
            this.category = eTestCategory.SMP;
        }

        internal override cAutoDiagnostic runTest()
        {
            try
            {
                base.openSQLConnection();
                command.CommandText = SQlQuery;
                reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // The query's ratio is the average minutes from StartTime to _eventTime
                    // divided by Interval, and the highest ratio across tasks decides the result.
                    // Above 0.8 gives code 0, above 0.5 gives 1, and anything else gives 2.
                    // Example: a 45-minute average on a 60-minute interval is 0.75, which gives
                    // code 1 and "may be running too close together". With no qualifying task the
                    // maximum is NULL and falls through to code 2. An Interval of 0 makes the
                    // division fail, and the test ends in the catch block.
                    errorLevel = (eAutoErrorLevel)int.Parse(reader["errorLevel"].ToString());
                    this.testResults = reader["summary"].ToString(); 
                    break;
                }

                cleanUpSQLConnection();
            }
            catch (Exception ex)
            {
                this.errorLevel = eAutoErrorLevel.eTestException;
                this.testResults = "Unable to complete this test: \"" + this.ToString() + "\" " + ex.Message;
            }
            return this;
        }
    }
}
