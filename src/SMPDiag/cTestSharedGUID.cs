/*
 * Counts resources whose name.domain key was deleted and re-inserted within the last two days with
 * a different part before the first dot, and flags any nonzero count as Verify. runTest opens the
 * base connection, reads the single count, and cleans up before grading. The detail query returns
 * every column of the matching delete and insert rows.
 */
using System;
using System.Data.SqlClient;


namespace SMPDiag
{
    class cTestSharedGUID : cAutoDiagnostic
    {
        /// <summary>
        /// Appending '.' lets charindex find a dot in every value, so 'pc1.corp.local' compares as
        /// 'pc1' and a value with no dot, such as 'pc1', compares as itself. Both the delete and
        /// the insert must fall within the last two days.
        /// </summary>
        private const string SQlQuery =
@"declare @days int 
set @days = -2
select count( distinct a.ResourceGuid )
from ResourceKeyChanged a join ResourceKeyChanged b on a.ResourceGuid=b.ResourceGuid and a.KeyName=b.KeyName 
where a.KeyName = 'name.domain' and a.ChangeType = 'D' and b.ChangeType = 'I' 
and a.ChangeTime >= DATEADD(DAY, @days, GETDATE()) and b.ChangeTime >= DATEADD(DAY, @days, GETDATE()) 
and left(a.KeyValue,charindex('.',a.KeyValue+'.')-1)<>left(b.KeyValue,charindex('.',b.KeyValue+'.')-1)";
        private const string detailsSQlQuery =
@"declare @days int 
set @days = -2
select distinct *
from ResourceKeyChanged a join ResourceKeyChanged b on a.ResourceGuid=b.ResourceGuid and a.KeyName=b.KeyName 
where a.KeyName = 'name.domain' and a.ChangeType = 'D' and b.ChangeType = 'I' 
and a.ChangeTime >= DATEADD(DAY, @days, GETDATE()) and b.ChangeTime >= DATEADD(DAY, @days, GETDATE()) 
and left(a.KeyValue,charindex('.',a.KeyValue+'.')-1)<>left(b.KeyValue,charindex('.',b.KeyValue+'.')-1)";
        private long resultCount = 0;
        public cTestSharedGUID()
            : base()
        {
            setKB("TECH142625");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.SMP;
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
                    resultCount = Int64.Parse(reader[0].ToString());
                }
                cleanUpSQLConnection();

                // A single affected resource is enough for Verify.
                errorLevel = resultCount > 0 ? eAutoErrorLevel.Verify : eAutoErrorLevel.Information;
                testResults = String.Format("Shared GUIDS found: {0:n0}", resultCount);
            }
            catch (Exception e)
            {
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = String.Format("Unable to complete this test: \"{0}\" {1}", ToString(), e.Message);
            }
            return this;
        }
    }
}
