/*
 * Reads the 'optimize for ad hoc workloads' option from sys.configurations and reports whether it
 * is on. runTest reads only the first column, the configured value, and not the running value in
 * the second. A setting changed but not yet applied by RECONFIGURE is therefore already reported
 * as changed.
 */
using System;

namespace SMPDiag
{
    class cTestOptimizeForAdHocWorkloads : cAutoDiagnostic
    {
        /// <summary>
        /// isnull falls back to the running value when the configured value is NULL.
        /// </summary>
        private const string SQlQuery = @"select  
convert(int, isnull(value, value_in_use)) as config_value,  
convert(int, value_in_use) as run_value  
from  sys.configurations  
where name = 'optimize for ad hoc workloads'";

        private const string detailsSQlQuery = @"";

        /// <summary>
        /// Stays -1 when no row comes back, which is then reported as disabled at Verify level;
        /// only 1 counts as enabled.
        /// </summary>
        private long optimizeForAdHoc = -1;

        public cTestOptimizeForAdHocWorkloads()
        {
            setKB("");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.SQL;
            setAdditionalTestInfo("With 'optimize for ad hoc workloads' enabled, SQL Server caches a small plan stub for a query that runs once, and the whole plan only when it runs again.  The Notification Server sends many single use queries, so enabling it saves plan cache memory.  ");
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
                    optimizeForAdHoc = long.Parse(reader[0].ToString());
                }
                cleanUpSQLConnection();

                errorLevel = (optimizeForAdHoc == 1) ? eAutoErrorLevel.Information : eAutoErrorLevel.Verify;
                testResults = string.Format("SQL's 'Optimize for Ad hoc Workloads' is {0} (recommended enabled)", optimizeForAdHoc == 1 ? "enabled" : "disabled");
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
