/*
 * Checks whether the IIS application pool named "Classic .NET AppPool" still hosts the Altiris
 * ClientTaskServer, TaskManagement and PatchManagement applications. runTest opens the pool
 * through the IIS ADSI provider and asks it for the applications it hosts. It sets one flag for
 * each of those directories that it finds, then turns the three flags into the error level and the
 * result text. A failure to reach the pool is caught separately, so it is reported as an
 * informational "unable to test" result rather than as a test exception.
 */
using System;
using System.Windows.Forms;
using System.DirectoryServices;
using Microsoft.Win32;

namespace SMPDiag
{
    class cTestAppPoolsBrokenOut: cAutoDiagnostic
    {
        private string result = string.Empty;
        /// <summary>
        /// Each flag turns true when a hosted application path contains the matching directory. The
        /// pool counts as intact only when all three are true.
        /// </summary>
        private bool ClientTaskServer = false;
        private bool TaskManagement = false;
        private bool PatchManagement = false; 

        public cTestAppPoolsBrokenOut()
        {
            setKB("HOWTO83873");
            category = eTestCategory.SMP;
            setAdditionalTestInfo(@"In the 7.0 32 bit SMP product, application pools broken out allowed for better performance.  In SMP 7.1 SP2 x64, support has discovered a few problems (still in the process of documenation) with breaking out task and patch into new app pools.

This is testing to see if any of the following are broken out into a seperate application pool:
- /Altiris/ClientTaskServer
- /Altiris/TaskManagement
- /Altiris/PatchManagement");
        }

        internal override cAutoDiagnostic runTest()
        {
            bool found = false;

            try
            {
                string PoolName = "Classic .NET AppPool";  // this is the name of the app pool used with extra virtual directories on Altiris

                try
                {
                    // get a DirectoryEntry object for the application pool class
                    using (DirectoryEntry appPool = new DirectoryEntry("IIS://localhost/W3SVC/AppPools/" + PoolName))
                    {
                        //  Insure the schemaClassName is IIsApplicationPool and invoke
                        //  the EnumAppsInPool method.
                        if ("IIsApplicationPool" == appPool.SchemaClassName)
                        {
                            // EnumAppsInPool returns the paths of the applications assigned to
                            // this pool. The cast expects an object array whose items are strings,
                            // because the foreach below reads them as strings.
                            object[] Return = (object[])appPool.Invoke("EnumAppsInPool", null);
                            // found is set only after both the schema check and the call succeed.
                            // A missing pool, a different object type or a failing call all leave
                            // it false and lead to the "Did not find" branch.
                            found = true;

                            //  Check each application in the pool.
                            foreach (string Command in Return)
                            {
                                // The trailing slash stops a longer name such as
                                // "/Altiris/TaskManagementX/" from counting as a match.
                                if (Command.Contains("/Altiris/ClientTaskServer/")) ClientTaskServer = true;
                                if (Command.Contains("/Altiris/TaskManagement/")) TaskManagement = true;
                                if (Command.Contains("/Altiris/PatchManagement/")) PatchManagement = true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Unable to retrieve directory information
                }

                // This branch is reached whenever the inner catch swallowed an error, so the user
                // gets Information rather than eTestException.
                if (! found)
                {
                    errorLevel = eAutoErrorLevel.Information;
                    testResults = String.Format("Unable to test app pool settings.  Did not find: {0}", PoolName);
                   
                }
                else
                {
                    // One missing directory is enough: a pool listing ClientTaskServer and
                    // TaskManagement but not PatchManagement gives Verify.
                    if (ClientTaskServer == false || TaskManagement == false || PatchManagement == false)
                    {
                        errorLevel = eAutoErrorLevel.Verify;
                        testResults = String.Format("One or more virtual directories have been taken out of the \"{0}\".", PoolName);
                    }
                    else
                    {
                        errorLevel = eAutoErrorLevel.Information;
                        testResults = String.Format("Required virtual directories found in \"{0}\".", PoolName);
                    }
                }
            }
            catch (Exception testException)
            {
                // Only errors outside the inner try reach here, such as a failure while building
                // the result text.
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = string.Format("Unable to complete this test: \"{0}\" {1}", ToString(), testException.Message);
            }

            
            return this;
        }

        /// <summary>
        /// Joins the names of the subkeys under HKLM\SOFTWARE\altiris\pointfixes, each followed by
        /// a space, so subkeys "A" and "B" give "A B ". If the key exists but has no subkeys, the
        /// result is an empty string. If the key is absent, the result is a fixed message instead.
        /// </summary>
        private string getVersionFromRegistry()
        {
            String ret = "";

            // Opening the registry key
            RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\altiris\\pointfixes");

            // Open a subKey as read-only
            // Check if key is empty
            if (rk == null)
            {
                ret = "Version key is not on this local machine";
            }
            else
            {
                // Going through all the sub keys
                string[] strRegistryKeyNames = rk.GetSubKeyNames();

                foreach (string keyName in strRegistryKeyNames)
                {
                    ret = ret + keyName + " ";
                }
            }

            return ret;
        }
    }
}
