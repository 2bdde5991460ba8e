/*
 * Reads five flags from the Notification Server registry key on the local machine and raises
 * Action if any of them is set, listing each set flag in the result text. Defaults are assigned
 * first, so a missing key, or no set flags, leaves Information with the default message. A parse
 * failure or any other exception replaces both with the exception result.
 */
using System;
using Microsoft.Win32;

namespace SMPDiag
{
    class cTestRegistrySettings : cAutoDiagnostic
    {
        const string NSKeyString = @"SOFTWARE\altiris\eXpress\Notification Server\";

        const string detailsSQlQuery = @"";

        string SQlQuery = string.Empty;
        string result = string.Empty;

        public cTestRegistrySettings ()
        {
            setKB("TECH121949");

            //assign the queries for display
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;

            category = eTestCategory.SMP;
        }

        internal override cAutoDiagnostic runTest()
        {

            try
            {
                string resultString = string.Empty;

                RegistryKey rk = Registry.LocalMachine.OpenSubKey(NSKeyString);
                errorLevel = eAutoErrorLevel.Information;
                testResults = String.Format("No obvious registry settings incorrect. ");

                if (rk != null)
                {

                    // A missing value defaults to false. bool.Parse accepts only True or False
                    // text in any letter case, so other stored text throws and ends in the catch.
                    if (bool.Parse(rk.GetValue("BlockClientMessages", false).ToString()))
                    {
                        errorLevel = eAutoErrorLevel.Action;
                        resultString += String.Format("BlockClientMessages enabled.  ");
                    }

                    if (bool.Parse(rk.GetValue("FlushAgentEvents", false).ToString()))
                    {
                        errorLevel = eAutoErrorLevel.Action;
                        resultString += String.Format("FlushAgentEvents enabled.  ");
                    }

                    // Missing numeric values default to 0; any stored number above 0, such as 1,
                    // counts as enabled, and non-numeric text makes int.Parse throw.
                    if (int.Parse(rk.GetValue("PauseActivities", 0).ToString()) > 0)
                    {
                        errorLevel = eAutoErrorLevel.Action;
                        resultString += String.Format("PauseActivities enabled.   ");
                    }

                    if (int.Parse(rk.GetValue("PauseNSMessaging", 0).ToString()) > 0)
                    {
                        errorLevel = eAutoErrorLevel.Action;
                        resultString += String.Format("PauseNSMessaging enabled.   ");
                    }

                    if (int.Parse(rk.GetValue("PauseTaskManagers", 0).ToString()) > 0)
                    {
                        errorLevel = eAutoErrorLevel.Action;
                        resultString += String.Format("PauseTaskManagers enabled.   ");
                    }
                    rk.Close();

                }

                // Flag texts are joined in check order: with BlockClientMessages and
                // PauseActivities set, the result is 'BlockClientMessages enabled.
                // PauseActivities enabled.   '. With none set, the default message stays.
                if (resultString != String.Empty)
                {
                    testResults = resultString;
                }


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
