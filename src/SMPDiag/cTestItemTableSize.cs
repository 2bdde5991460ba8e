/*
 * Measures how many megabytes the Item table occupies and grades the result against two fixed
 * thresholds. The constructor registers the summary and details queries, the category and the help
 * text with the cAutoDiagnostic base. runTest later opens the base class's SQL connection and runs
 * the size query. It then maps the number to an error level and formats testResults.
 */
using System;
using System.Data.SqlClient;
using System.Management;
using System.Windows.Forms;

namespace SMPDiag
{
	class cTestItemTableSize : cAutoDiagnostic
	{
		/// <summary>
		/// Sizes are compared with a strict greater-than, so 2000 itself grades as Verify and 2001
		/// grades as Action.
		/// </summary>
		private const Int64 errorSizeThreshold = 2000; //MB
		private const Int64 warningSizeThreshold = 1000; //MB

		/// <summary>
		/// Sums 8 KB pages across the Item table's partitions. For the heap or clustered index
		/// (index_id below 2) it counts in-row, LOB and row-overflow pages; for other indexes it
		/// counts only LOB and overflow pages. The page total is multiplied by 8 and divided by
		/// 1000 to give the figure read as MB, e.g. 250,000 pages gives 2000.
		/// </summary>
		private const string SQlQuery = @"select [Size in MB] = SUM (CASE WHEN (index_id < 2) THEN (in_row_data_page_count + lob_used_page_count + row_overflow_used_page_count)   " +
										"\r\n                   ELSE lob_used_page_count + row_overflow_used_page_count END) * 8 / 1000" +
										"\r\n            from sys.dm_db_partition_stats s" +
										"\r\n            where OBJECT_NAME (s.object_id) = 'Item'";


		/// <summary>
		/// Returns the ten class types whose Item.State data is largest, in KB, with item counts,
		/// reached through the ItemClass join.
		/// </summary>
		private const string detailsSQlQuery = @"select top 10 c.Type, sum(cast(datalength(i.State) as bigint)) / 1024 [Data Size KB], count(*) [Count]" +
												"\r\nfrom Item i" +
												"\r\n       join ItemClass ic" +
												"\r\n             on i.Guid = ic.Guid" +
												"\r\n       join Class c" +
												"\r\n             on ic.ClassGuid = c.Guid" +
												"\r\ngroup by c.Type" +
												"\r\norder by 2 desc" +
												"\r\n";

		private Int64 itemTableSize = 0;

		public cTestItemTableSize()
		{
			setKB(@"TECH141847");
			baseSQlQuery = SQlQuery;
			baseDetailsSQlQuery = detailsSQlQuery;
			category = eTestCategory.SMP;

			setAdditionalTestInfo("The Item table is used for many things and can grow during certain processes, like Replication.  However as a general rule it should not stay at the larger sizes it can reach." +
								"\r\n" +
								"\r\nThis test checks the space that the Item table is using:" + 
								"\r\n- " + errorSizeThreshold + " or Above will return an error" +
								"\r\n- " + warningSizeThreshold + " - " + (errorSizeThreshold - 1) + " will return a verify status");
			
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
					// One row with one column is expected. If the SUM is NULL, for example when no
					// partition matches, ToString gives an empty string and Int64.Parse throws,
					// which lands in the catch.
					itemTableSize = Int64.Parse(reader[0].ToString());
					// Example: 1500 MB fails the first test, passes 1500 > 1000 and becomes
					// Verify, while 800 MB becomes Information.
					if (itemTableSize > errorSizeThreshold)
					{
						errorLevel = eAutoErrorLevel.Action;
					}
					else if (itemTableSize > warningSizeThreshold)
					{
						errorLevel = eAutoErrorLevel.Verify;
					}
					else
					{
						errorLevel = eAutoErrorLevel.Information;
					}

					testResults = string.Format("Item table size: {0:n0} MB", itemTableSize);
				}
				cleanUpSQLConnection();
			}
			catch (Exception e)
			{
				// Any failure in connecting, querying or parsing is reported through the result
				// rather than thrown, and cleanUpSQLConnection is not reached on this path.
				errorLevel = eAutoErrorLevel.eTestException;
				testResults = string.Format("Unable to complete this test: \"{0}\" {1}", ToString(), e.Message);
			}
			return this;
		}

	}
}
