/*
 * Reports the computer purging settings stored in one item's State XML as an Information-level
 * result. The SQL returns a fixed text when purging is disabled and a single formatted schedule
 * line otherwise. runTest keeps the last row read in resultText and formats it into testResults.
 * An empty baseDetailsSQlQuery means no details query is registered.
 */
using System;
using System.Linq;

namespace SMPDiag
{
    class cTestPurgineMaintenance : cAutoDiagnostic
    {
        public cTestPurgineMaintenance()
        {
            setKB("HOWTO21728");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = "";
            category = eTestCategory.SMP;
            setConsoleLinkItemGuid(new Guid("de4a3a7c-2147-463e-8a06-a23b6c6e719b"));
        }

        string resultText = string.Empty;

        const string SQlQuery =
"declare @enabled as nvarchar (20)\r\nset @enabled = (select cast (i.State as xml).value('(item/purgeComputers/@enabled)[1]','NVARCHAR(100)') from Item i\r\nwhere i.Guid = 'de4a3a7c-2147-463e-8a06-a23b6c6e719b')\r\n\r\nIf @enabled = 'False'\r\nbegin \r\nSelect 'Computer Purging is disabled'\r\nend\r\n\r\nelse \r\nbegin \r\nselect \r\n      cast (i.State as xml).value('(item/purgeComputers/@enabled)[1]','NVARCHAR(100)') + ': ' +\r\n       cast (i.State as xml).value('(item/purgeComputers/purgeType)[1]','NVARCHAR(100)') + ' Every ' +\r\n       cast (i.State as xml).value('(item/purgeComputers/duration)[1]','NVARCHAR(100)') + ' - ' +\r\n       cast (i.State as xml).value('(item/purgeComputers/unit)[1]','NVARCHAR(100)') AS 'Schedule'\r\nfrom Item i\r\nwhere i.Guid = 'de4a3a7c-2147-463e-8a06-a23b6c6e719b'\r\n--Additional Where logic here if applicable\r\nend";

        const string detailsSQlQuery = "";

        override internal cAutoDiagnostic runTest()
        {
            try
            {
                openSQLConnection();
                command.CommandText = SQlQuery;
                reader = command.ExecuteReader();
                while (reader.Read())
                {
                    resultText = reader[0].ToString();
                }
                cleanUpSQLConnection();

                // The level is Information for every outcome. Only an exception changes it.
                errorLevel = eAutoErrorLevel.Information;
                // An empty resultText, from a NULL row or no row, is reported as Enabled. The n0
                // specifier has no effect on a string argument, so the text is inserted as it is.
                testResults = string.Format("Purging maintenance:  {0:n0}", resultText == string.Empty ? "Enabled" : resultText );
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
