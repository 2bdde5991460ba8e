/*
 * Flags tables that SQL Server's missing-index statistics rate as costly enough to need a custom
 * index. Both queries rank the missing-index suggestions by average cost times impact times seeks
 * plus scans, keep the top 10, and divide that cost by the weeks since the server started to get a
 * weighted cost. runTest runs only the counting query through the base class's connection and sets
 * an Action or Information result. The details query, exposed through getSQLDetails, lists the
 * same rows with an index creation script.
 */
using System;
using System.Data.SqlClient;

namespace SMPDiag
{
    class cTestPotentialIndex : cAutoDiagnostic
    {
        private const string SQlQuery =  @"declare @Time as float
set @Time = 
( 
SELECT cast (datediff (MINUTE, sqlserver_start_time, GETDATE ()) as float) / 10080 -- 10080 minites in a week
+ 1 / cast (604800000 as float) -- Add one millisecond to protect from divide by zero
FROM sys.dm_os_sys_info
)


SELECT COUNT (*)
FROM
       (
             SELECT 
                       top 10 reverse(substring(reverse([statement]), 2, charindex('[',reverse([statement]))-2)) [Table],
                       ROUND(avg_total_user_cost * avg_user_impact * (user_seeks + user_scans), 0) [Total User Cost],
                       ROUND(avg_total_user_cost * avg_user_impact * (user_seeks + user_scans) / @Time, 0) [Total User Cost (Weighted)]
             FROM sys.dm_db_missing_index_groups mig
                       INNER JOIN sys.dm_db_missing_index_group_stats migs
                                 ON migs.group_handle = mig.index_group_handle 
                       INNER JOIN sys.dm_db_missing_index_details mid
                                 ON mid.index_handle = mig.index_handle
             ORDER BY [Total User Cost] DESC
       ) a
WHERE a.[Total User Cost (Weighted)] > 10000000
";

        /// <summary>
        /// [Table] is the last bracketed name in the statement: for [DB].[dbo].[Inv_X], the reverse
        /// starts ]X_vnI[, the first '[' is at position 7, characters 2 to 6 give X_vnI, and
        /// reversing again yields Inv_X. Rows over the threshold get the '*Candidate for index: '
        /// prefix. The script is chosen by which column lists are NULL, names the index from those
        /// columns with commas turned to underscores and spaces and brackets removed, and is NULL
        /// when no branch matches.
        /// </summary>
        private const string detailsSQlQuery = @"declare @Time as float
set @Time = 
( 
SELECT cast (datediff (MINUTE, sqlserver_start_time, GETDATE ()) as float) / 10080 -- 10080 minites in a week
+ 1 / cast (604800000 as float) -- Add one millisecond to protect from divide by zero
FROM sys.dm_os_sys_info
)

SELECT 
        [Table] = 
             case
                    when a.[Total User Cost (Weighted)] > 10000000 then  '*Candidate for index: ' + a.[Table] 
                    else a.[Table]
             end
       ,a.[Total User Cost]
       ,a.[Total User Cost (Weighted)] 
       ,a.[Equality Columns]
       ,a.[Inequality Columns]
       ,a.[Included Columns] 
       ,[Index creation script] = 
        case
             when a.[Equality Columns] IS NOT NULL and a.[Inequality Columns] IS null and a.[Included Columns] IS NOT NULL 
             then 'CREATE NONCLUSTERED INDEX [IDX_' + a.[Table] + '_' + REPLACE (REPLACE (REPLACE (REPLACE (a.[Included Columns], ',', '_'), ' ', ''), '[', ''), ']','') + '_SMPDiag] ON [dbo].' + a.[Table] + ' (' + a.[Equality Columns] + ' ASC) INCLUDE (' + a.[Included Columns] + ' );'
             when a.[Equality Columns] IS NOT NULL and a.[Included Columns] IS NOT NULL and a.[Included Columns] IS NOT NULL
             then 'CREATE NONCLUSTERED INDEX [IDX_' + a.[Table] + '_' + REPLACE (REPLACE (REPLACE (REPLACE (a.[Included Columns], ',', '_'), ' ', ''), '[', ''), ']','') + '_SMPDiag] ON [dbo].' + a.[Table] + ' (' + a.[Equality Columns] + ', ' + a.[Inequality Columns] + ' ASC) INCLUDE (' + a.[Included Columns] + ' );'
             when a.[Equality Columns] IS NOT NULL and a.[Inequality Columns] IS null and a.[Included Columns] IS NULL 
             then 'CREATE NONCLUSTERED INDEX [IDX_' + a.[Table] + '_' + REPLACE (REPLACE (REPLACE (REPLACE (a.[Equality Columns], ',', '_'), ' ', ''), '[', ''), ']','') + '_SMPDiag] ON [dbo].' + a.[Table] + ' (' + a.[Equality Columns] + ' ASC);'
             when a.[Equality Columns] IS NULL and a.[Inequality Columns] IS NOT NULL and a.[Included Columns] IS NOT NULL 
             then 'CREATE NONCLUSTERED INDEX [IDX_' + a.[Table] + '_' + REPLACE (REPLACE (REPLACE (REPLACE (a.[Included Columns], ',', '_'), ' ', ''), '[', ''), ']','') + '_SMPDiag] ON [dbo].' + a.[Table] + ' (' + a.[Inequality Columns] + ' ASC) INCLUDE (' + a.[Included Columns] + ' );'
       end
FROM
       (
             SELECT 
                       top 10 reverse(substring(reverse([statement]), 2, charindex('[',reverse([statement]))-2)) [Table],
                       ROUND(avg_total_user_cost * avg_user_impact * (user_seeks + user_scans), 0) [Total User Cost],
                       ROUND(avg_total_user_cost * avg_user_impact * (user_seeks + user_scans) / @Time, 0) [Total User Cost (Weighted)],
                       mid.equality_columns [Equality Columns],
                       mid.inequality_columns [Inequality Columns],
                       mid.included_columns [Included Columns]
             FROM sys.dm_db_missing_index_groups mig
                       INNER JOIN sys.dm_db_missing_index_group_stats migs
                                 ON migs.group_handle = mig.index_group_handle 
                       INNER JOIN sys.dm_db_missing_index_details mid
                                 ON mid.index_handle = mig.index_handle
             ORDER BY [Total User Cost] DESC
       ) a
ORDER BY [Total User Cost] DESC";


        /// <summary>
        /// Holds the count read by runTest, 0 to 10.
        /// </summary>
        private long resultCount = 0;

        /// <summary>
        /// Stores both queries so GetSQL and getSQLDetails return them; the base constructor has
        /// already assigned the test ID.
        /// </summary>
        public cTestPotentialIndex()
        {
            this.setKB("HOWTO83874");
            this.baseSQlQuery = SQlQuery;
            this.baseDetailsSQlQuery = detailsSQlQuery;
            this.category = eTestCategory.SQL;
        }

        internal override cAutoDiagnostic runTest()
        {
            try
            {
                // Opens the connection and transaction that command and reader use, and runs the
                // one-time parent check if no earlier test did.
                this.openSQLConnection();

                this.command.CommandText = SQlQuery;
                this.reader = command.ExecuteReader();

                // COUNT(*) returns exactly one row, so the loop runs once; the value is converted
                // to a long through its string form.
                while (this.reader.Read())
                {
                    this.resultCount = long.Parse(this.reader[0].ToString());
                }

                // Called before judging the count, so testRunTime covers only connecting and the
                // query, and the transaction is rolled back and the connection closed.
                this.cleanUpSQLConnection();

                // A single table over the threshold is enough to mark the test for action.
                if (resultCount > 0)
                {
                    errorLevel = eAutoErrorLevel.Action;
                    testResults = String.Format("Tables found with high cost to user.  They may need a custom index.  ");
                }
                else
                {
                    errorLevel = eAutoErrorLevel.Information;
                    testResults = String.Format("Tables appear to be well indexed.");
                }
            }
            catch (System.Exception ex)
            {
                // Any failure, including opening the connection, becomes a test exception;
                // this.ToString() gives the type name SMPDiag.cTestPotentialIndex, since neither
                // class overrides it.
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = String.Format("Unable to complete this test: \"{0}\" {1}", this.ToString(), ex.Message);

            }
            // Returns itself so the caller can read the outcome through the base getters.
            return this;
        }
    }
}
