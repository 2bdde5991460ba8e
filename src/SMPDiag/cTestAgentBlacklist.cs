/*
 * Counts the rows in the agentblacklist table and reports that count at the Information level
 * unless a step throws. The constructor registers the count query and a detail query with the
 * inherited fields for display. runTest opens the connection, reads the single count, closes the
 * connection and formats the total. If anything fails, it switches to the exception level and
 * message instead.
 */
using System;

namespace SMPDiag
{
    class cTestAgentBlacklist : cAutoDiagnostic
    {
        const string SQlQuery = @"select COUNT(Guid) from agentblacklist";

        /// <summary>
        /// Detail listing: for each computer's name.domain key value, the latest blacklist date,
        /// capped at 100 rows in name order.
        /// </summary>
        const string detailsSQlQuery = @"select top 100 rkc.KeyValue as 'Computer Name', max (ab.BlacklistDate) 'Blacklist Date' 
from agentblacklist ab
join ResourceKeyChanged rkc on rkc.ResourceGuid = ab.Guid
where rkc.KeyName = 'name.domain'
group by rkc.KeyName, rkc.KeyValue
order by rkc.KeyValue";

        long resultCount = 0;

        public cTestAgentBlacklist()
        {
            setKB("HOWTO26068");

            //assign the queries for display
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;

            category = eTestCategory.SMP;

            setAdditionalTestInfo("An agentblacklist record is created when two machines are merged or the machine is set to managed by another SMP server.");

      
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
                    // COUNT without GROUP BY returns exactly one row, so this assigns once; the
                    // value passes through text so long.Parse can read it.
                    resultCount =  long.Parse(reader[0].ToString());
                }

                cleanUpSQLConnection();

                errorLevel = eAutoErrorLevel.Information;
                // {0:n0} adds group separators, e.g. 1234 shows as 1,234 under an English culture.
                testResults = String.Format("AgentBlacklist entries: {0:n0}", resultCount);


            }
            catch (Exception ex)
            {
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = String.Format("Unable to complete this test: \"{0}\" {1}", this.ToString(), ex.Message);
            }




            return this;
        }

    }
}
