/*
 * Looks for large, busy tables in the current database and reports how many were found. The
 * summary query first collects tables used heavily in the last week, then keeps those that cross a
 * row, size or rows-per-computer limit, and returns a count, a text summary and a grade of 1 or 2.
 * The details query reuses the same filtering to list each table's sizes, type and owning
 * solution, while runTest reads only the summary row.
 */
using System;
using Microsoft.Win32;

namespace SMPDiag
{
    class cTestTableSize : cAutoDiagnostic
    {
		private const string SQlQuery = @" declare @ComputerCount as int
set @ComputerCount = (select COUNT (*) from vrm_computer)
declare @so as table (name varchar (250), id int)
insert into @so 
select t.name, t.[object_id] as 'id'
from sys.tables t
join 
      (
            select 
                   [object_id]
                  ,ISNULL (MAX(last_user_seek), MAX (last_user_scan)) 'Last Accessed'
                  ,[Seeks\Scans] = case when MAX (user_seeks) > MAX (user_scans) then MAX (user_seeks) else MAX (user_scans) end
            from sys.dm_db_index_usage_stats s
            group by [object_id]
            having ISNULL (MAX(last_user_seek), MAX (last_user_scan)) > GETDATE () - 7
                  and (MAX (user_seeks) > 10000 or MAX (user_scans) > 10000 or MAX (user_updates)> 10000)
      ) ius on ius.[object_id] = t.[object_id]
      

select 'Table size concerns: ' + cast (COUNT (distinct so.id) as varchar (20)) as 'Summary' 
            ,case 
            when COUNT (distinct so.id) > 0 then 1
            else 2
      end
      as 'errorlevel'
FROM @so so
      JOIN sys.dm_db_partition_stats p ON p.[object_id] = so.id
      JOIN (
            SELECT   
                   id = OBJECT_ID
                  ,reservedpages = SUM (reserved_page_count)  
                  ,usedpages = SUM (used_page_count)  
                  ,pages = SUM (CASE WHEN (index_id < 2) THEN (in_row_data_page_count + lob_used_page_count + row_overflow_used_page_count)  
                                          ELSE lob_used_page_count + row_overflow_used_page_count END)  
                  ,[rowCount] = SUM (CASE WHEN (index_id < 2) THEN row_count ELSE 0 END)  
            FROM sys.dm_db_partition_stats
            WHERE [row_count] > 0
            GROUP BY [object_id]) sub ON sub.id = p.[object_id]
      LEFT JOIN DataClass dc ON dc.DataTableName = so.name
      LEFT JOIN vItem it ON it.Guid = dc.Guid
      LEFT JOIN vProduct vp ON vp.Guid = it.ProductGuid
where sub.[rowCount] > 10000000
or sub.reservedpages * 8 > 1500000
or sub.[rowCount] / @ComputerCount > 50";

		/// <summary>
		/// Uses the same table selection and limits as the summary, but grouped per table to give
		/// row count and reserved, data, index and unused space in KB, with index and unused
		/// floored at 0. Type comes from DataClass.ClassType 0, 1 or 2, or is Platform when the
		/// table has no DataClass row; the last, unnamed column is rows per computer. ORDER BY 2
		/// sorts by row count, largest first.
		/// </summary>
		private const string detailsSQlQuery = @" declare @ComputerCount as int
set @ComputerCount = (select COUNT (*) from vrm_computer)
declare @so as table (name varchar (250), id int)
insert into @so 
select t.name, t.[object_id] as 'id'
from sys.tables t
join 
      (
            select 
                   [object_id]
                  ,ISNULL (MAX(last_user_seek), MAX (last_user_scan)) 'Last Accessed'
                  ,[Seeks\Scans] = case when MAX (user_seeks) > MAX (user_scans) then MAX (user_seeks) else MAX (user_scans) end
            from sys.dm_db_index_usage_stats s
            group by [object_id]
            having ISNULL (MAX(last_user_seek), MAX (last_user_scan)) > GETDATE () - 7
                  and (MAX (user_seeks) > 10000 or MAX (user_scans) > 10000 or MAX (user_updates)> 10000)
      ) ius on ius.[object_id] = t.[object_id]
      

SELECT   
       [Table Name] = OBJECT_NAME (p.object_id)
      ,[Row Count] = sub.[rowCount]
      ,[Total Reserved (KB)] =  sum(reserved_page_count) * 8
      ,[Data (KB)] = sub.pages * 8
      ,[Index (KB)] = CASE WHEN sum (used_page_count) > sub.pages THEN (sum (used_page_count) - sub.pages) * 8 ELSE 0 END 
      ,[Unused (KB)] = CASE WHEN sub.reservedpages > sub.usedpages THEN (sub.reservedpages - sub.usedpages) * 8 ELSE 0 END  
      ,[Type] = ISNULL (CASE CAST(dc.[ClassType] AS INT) WHEN '0' THEN 'Inventory' WHEN '1' THEN 'Event' WHEN '2' THEN 'Common' END, 'Platform')
      ,[Solution] = ISNULL (vp.Name, 'Not Assigned')
      ,sub.[rowCount] / @ComputerCount
FROM @so so
      JOIN sys.dm_db_partition_stats p ON p.[object_id] = so.id
      JOIN (
            SELECT   
                   id = OBJECT_ID
                  ,reservedpages = SUM (reserved_page_count)  
                  ,usedpages = SUM (used_page_count)  
                  ,pages = SUM (CASE WHEN (index_id < 2) THEN (in_row_data_page_count + lob_used_page_count + row_overflow_used_page_count)  
                                          ELSE lob_used_page_count + row_overflow_used_page_count END)  
                  ,[rowCount] = SUM (CASE WHEN (index_id < 2) THEN row_count ELSE 0 END)  
            FROM sys.dm_db_partition_stats
            WHERE [row_count] > 0
            GROUP BY [object_id]) sub ON sub.id = p.[object_id]
      LEFT JOIN DataClass dc ON dc.DataTableName = so.name
      LEFT JOIN vItem it ON it.Guid = dc.Guid
      LEFT JOIN vProduct vp ON vp.Guid = it.ProductGuid
where sub.[rowCount] > 10000000
or sub.reservedpages * 8 > 1500000
or sub.[rowCount] / @ComputerCount > 50
GROUP BY p.[object_id], sub.usedpages, sub.reservedpages ,sub.pages ,sub.[rowCount] ,sub.usedpages ,dc.[ClassType], vp.Name

ORDER BY 2 desc";

        public cTestTableSize()
        {
            setKB("HOWTO41844");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.SMP;
            // The three listed checks correspond to the three OR conditions in both queries, so a
            // limit changed in the SQL should be changed here as well.
            setAdditionalTestInfo(  "Having tables that contain a large number of rows or data has a potential of causing performance problems.  This intended to help find possible problem tables." +
                                    "\r\n\r\nIt checks for any of the following:" +
                                    "\r\n- Row count greater than 10,000,000" + 
                                    "\r\n- Space used greater than 1,500,000 meg"+
                                    "\r\n- Row count greater than the number of computers X 50");
		}
		internal override cAutoDiagnostic runTest()
        {
			try
			{
                openSQLConnection();
				command.CommandText = SQlQuery;
				// When vrm_computer is empty, the rows-per-computer division by zero raises a SQL
				// error here, sending the test to the catch block as eTestException.
				reader = command.ExecuteReader();
        
				while (reader.Read())
				{
					// Cast straight to eAutoErrorLevel; the name lookups match 'errorlevel' and
					// 'Summary' through the reader's case-insensitive fallback. The aggregate
					// always returns one row.
					base.errorLevel = (eAutoErrorLevel)int.Parse(reader["errorLevel"].ToString());
					base.testResults = reader["summary"].ToString();
					break;
				}

                cleanUpSQLConnection();
			}
			catch (Exception ex)
			{
				errorLevel = eAutoErrorLevel.eTestException;
				testResults = string.Format("Unable to complete this test: \"{0}\" {1}", ToString(), ex.Message);
			}

			return this;
		}
    }
}
