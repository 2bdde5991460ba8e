/*
 * Reads the server's cost threshold for parallelism setting from sys.configurations and grades it
 * against a fixed floor of 5. The details query is empty, so only the summary line carries
 * information.
 */
using System;
using System.Data.SqlClient;
using System.Management;
using System.Windows.Forms;

namespace SMPDiag
{
	class cTestParallelismThreashold : cAutoDiagnostic
	{
		private const string SQlQuery = "select    " +
										"\r\nconvert(int, isnull(value, value_in_use)) as config_value,  " +
										"\r\nconvert(int, value_in_use) as run_value  " +
										"\r\nfrom  sys.configurations  " +
										"\r\nwhere name = 'cost threshold for parallelism'";

		private const string detailsSQlQuery = @"";

		/// <summary>
		/// -1 remains when no row is read; it then grades as Verify and is printed as -1.
		/// </summary>
		private Int64 parallelism = -1;
		private Int64 threashold = 5;

		public cTestParallelismThreashold()
		{
			setKB(@"HOWTO10723");
			baseSQlQuery = SQlQuery;
			baseDetailsSQlQuery = detailsSQlQuery;
			category = eTestCategory.SQL;
			setAdditionalTestInfo(@"Cost threshold sets the limit for how large a task needs to be before it is broken out into parallel.  Watch the CXPacket wait times to see if too much time is being spent in breaking out these processes.  A good target wait time relative to other waits is between 3% and 20%.  ");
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
					parallelism = Int64.Parse(reader[0].ToString());					
				}
				cleanUpSQLConnection();

                // Only values strictly above 5 are Information: a setting of 5 is Verify, and 50
                // is Information.
                errorLevel = (parallelism > threashold) ? eAutoErrorLevel.Information : eAutoErrorLevel.Verify;

				testResults = string.Format("SQL's 'Cost Threshold for Parallelism' setting is: {0:n0}", parallelism);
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
