/*
 * Reports whether a particular rollup name exists as a subkey under the pointfixes registry key on
 * the local machine. runTest passes a fixed rollup name to isRollupInRegistry and sets Information
 * when the subkey is found and Verify when it is not. The SQL product query is only registered
 * with the inherited fields for display.
 */
using System;
using Microsoft.Win32;

namespace SMPDiag
{
    class cTestPointfixes : cAutoDiagnostic
    {
        
        const string pointfixKey = @"SOFTWARE\altiris\pointfixes";
        const string SQlQuery = @"SELECT i.Name AS 'Solution\Product'
,[msiVersion] = CAST(i.State AS XML).value('(/item/msiVersion)[1]', 'NVARCHAR(100)')
FROM vProduct i
where  Name like 'Altiris Notification Server 7.1_SP2%'
ORDER BY i.Name";

        const string detailsSQlQuery = @"";

        string result = string.Empty;

        public cTestPointfixes()
        {

            setKB("HOWTO81832");

            //assign the queries for display
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;

            category = eTestCategory.SMP;
        }

        internal override cAutoDiagnostic runTest()
        {

            try
            {

                // The rollup name is fixed in code, so the result reflects only the name this
                // build looks for.
                bool latestRollup = isRollupInRegistry("SMP 7.1 SP2 MP1 v4");

                errorLevel = latestRollup ? eAutoErrorLevel.Information : eAutoErrorLevel.Verify;
                testResults = String.Format("{0}: \"{1}\" (Note: based on rollup available at time of tool's build)", latestRollup ? "Found latest rollup" : "New rollup available", "SMP 7.1 SP2 MP1 v4");
                
                

            }
            catch (Exception ex)
            {
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = String.Format("Unable to complete this test: \"{0}\" {1}", this.ToString(), ex.Message);
            }




            return this;
        }


      
        /// <summary>
        /// Checks to see if a registry value exists for text
        /// </summary>
        /// <param name="RollupToSearchFor">A text string that should exists in the registry (Ex. SMP 7.1 SP2 MP1 v4)</param>
        /// <returns>True if registry key exists</returns>
        private bool isRollupInRegistry(string RollupToSearchFor)
        {

            // Stays false when opening throws, so errors such as denied access read as not found
            // rather than as a test exception.
            bool registryValueExists = false;

            try
            {
                // Builds pointfixKey plus a backslash plus the name, e.g.
                // SOFTWARE\altiris\pointfixes\SMP 7.1 SP2 MP1 v4. OpenSubKey returns null for a
                // missing key, and using disposes the key when one opens.
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(pointfixKey + @"\" + RollupToSearchFor))
                {
                    // Existence of the subkey alone decides the result; no value inside it is
                    // read.
                    registryValueExists = rk != null;
                }
            }
            catch (Exception)
            {

            }

            return registryValueExists;
        }
    }
}
