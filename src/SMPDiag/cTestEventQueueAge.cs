/*
 * Counts event queue entries created more than seven days ago (GETDATE() - 7 subtracts days),
 * flags Action when any exist and Information otherwise, and turns failures into an eTestException
 * message.
 */
using System;
using System.Windows.Forms;

namespace SMPDiag
{
    class cTestEventQueueAge : cAutoDiagnostic
    {
        const string SQlQuery =
                "select COUNT(ID) " +
                "\r\nfrom EventQueueEntry " +
                "\r\nwhere CreatedDate < GETDATE() - 7";

        const string detailsSQlQuery =
            "";

        /// <summary>
        /// Keeps the last count on the instance; each successful run overwrites it.
        /// </summary>
        private long nseCount = 0;


        public cTestEventQueueAge()
        {
            setKB("Tech183347");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = "";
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
                    nseCount = long.Parse(reader[0].ToString());
                }
                cleanUpSQLConnection();

                // The COUNT query returns a single row, so 12 old entries give "NSEs older than a
                // week: 12" with Action, and 0 gives Information.
                errorLevel = nseCount > 0 ? eAutoErrorLevel.Action : eAutoErrorLevel.Information;
                testResults = string.Format("NSEs older than a week: {0:n0}", nseCount);
            }
            catch (Exception e)
            {
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = string.Format("Unable to complete this test: \"{0}\" {1}", this.ToString (), e.Message);
            }

            return this;
        }
    }
}
