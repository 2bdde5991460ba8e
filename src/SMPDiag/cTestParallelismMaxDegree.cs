/*
 * Reads SQL Server's configured max degree of parallelism and grades it: 0 or 1 is Action, above 4
 * is Verify, and 2 to 4 is Information. Only the configured value in the first column is used; the
 * running value in the second is not read.
 */
using System;

namespace SMPDiag
{
    class cTestParallelismMaxDegree : cAutoDiagnostic
    {
        private const string SQlQuery = @"select  
convert(int, isnull(value, value_in_use)) as config_value,  
convert(int, value_in_use) as run_value  
from  sys.configurations  
where name = 'max degree of parallelism'";

        private const string detailsSQlQuery = @"";

        /// <summary>
        /// Left at -1 when the configuration row is missing, which falls through to the Information
        /// branch because it is neither 0, 1 nor above 4.
        /// </summary>
        private long parallelism = -1;

        public cTestParallelismMaxDegree()
        {
            setKB("HOWTO10723");
            baseSQlQuery = SQlQuery; 
            baseDetailsSQlQuery = detailsSQlQuery; 
            category = eTestCategory.SQL;
            setAdditionalTestInfo("Generally, 2 or 4 max degree of parrellelism is optimal for SMP.  CXPacket occure when SQL divides a process into parallel.  This is the amount of time waiting for the overhead and another CPU (numa node) to be available.  If this is happening too often, it can take longer for simple tasks to finish than if the task had not been broken appart.  A target wait time relative to other waits is between 3% and 20%.  " );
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
                    // The query's isnull falls back to value_in_use, so a NULL configured value
                    // does not make long.Parse fail.
                    parallelism = long.Parse(reader[0].ToString());
                }
                cleanUpSQLConnection();

                // For example a setting of 8 gives Verify, 4 gives Information, and 0, which lets
                // SQL Server use all processors, gives Action.
                if (parallelism == 0 || parallelism == 1)
                {
                    base.errorLevel = eAutoErrorLevel.Action;
                }
                else if (parallelism > 4)
                {
                    base.errorLevel = eAutoErrorLevel.Verify;
                }
                else
                {
                    base.errorLevel = eAutoErrorLevel.Information;
                }

                base.testResults = string.Format("SQL's 'Max Degree of Parallelism' is set to: {0:n0}", parallelism);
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
