/*
 * Checks whether trace logging is switched on by reading a Severity value from the registry under
 * HKEY_LOCAL_MACHINE and testing one bit of it: set is Verify, clear is Information. Registry
 * problems are swallowed in the helper and read as 0, so they are reported as trace disabled
 * rather than as an exception.
 */
using System;

using Microsoft.Win32;
using System.Diagnostics;


namespace SMPDiag
{
    class cTestTraceEnabled : cAutoDiagnostic
    {
        string result = string.Empty;

        public cTestTraceEnabled()
        {
            setKB("TECH203994");
            category = eTestCategory.SMP;
        }

        internal override cAutoDiagnostic runTest()
        {
            try
            {
                int logSeverity = getNSLoggingFromRegistry();

                // Bit 8 is the trace flag this test checks; for example Severity 15 gives 15 & 8 =
                // 8 and Verify, while 7 gives 0 and Information.
                int trace = logSeverity & 8;

                if (trace != 0)
                {
                    errorLevel = eAutoErrorLevel.Verify;
                    testResults = string.Format("Trace logging enabled.  Trace logging should be used for limited time during troubleshooting.");
                }
                else
                {
                    errorLevel = eAutoErrorLevel.Information;
                    testResults = string.Format("Trace logging disabled.  (recommended disabled)");
                }
            }
            catch (Exception ex)
            {
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = string.Format("Unable to complete this test: \"{0}\" {1}", ToString(), ex.Message);
            }

            return this;
        }

        private int getNSLoggingFromRegistry()
        {

            int nsLogSeverity = 0;

            try
            {
                // A missing key leaves rk null and the result 0; a missing or non-numeric Severity
                // value throws inside the try and also yields 0.
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\altiris\eXpress\Event Logging\LogFile"))
                {
                    if (rk != null)
                    {
                        nsLogSeverity = int.Parse (rk.GetValue("Severity").ToString());
                    }
                }
            }
            catch (Exception)
            {
            }
            return nsLogSeverity;
        }

        /// <summary>
        /// Joins the subkey names under the pointfixes key into one string, each followed by a
        /// space, or returns empty text when the key is absent or cannot be read.
        /// </summary>
        private string getVersionFromRegistry()
        {
            string str = string.Empty;

            try
            {
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\altiris\pointfixes");
                if (rk != null)
                {
                    string[] installedPointfixes = rk.GetSubKeyNames();
                    foreach (var installedPointfix in installedPointfixes)
                    {
                        str= str + installedPointfix + " ";
                    }
                }
            }
            catch (Exception)
            {
            }
            return str;
        }
    }
}
