/*
 * Searches recent log files for a piece of text and flags a match for verification. Each instance
 * carries one search text and its KB, but the log text is cached in static fields. The first
 * instance to run reads the files, and every later instance searches the same combined string. The
 * log folder comes from the registry when that value can be read, otherwise from the built-in
 * default.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Linq;

namespace SMPDiag
{
    class cTestLogs : cAutoDiagnostic
    {
        public cTestLogs(string logTextToSearchFor, string KB, eTestCategory category, string TempAdditionalTestInfo)
        {
            setKB(KB);
            this.category = category;
            this.logTextToSearchFor = logTextToSearchFor;
            setAdditionalTestInfo(TempAdditionalTestInfo);
        }

        string logTextToSearchFor = string.Empty;
        string errorText =string.Empty;
        string successTest =string.Empty;

        const string NSLogKeyString = @"SOFTWARE\altiris\eXpress\Event Logging\LogFile";

        /// <summary>
        /// Shared by all instances, this holds the concatenated text of every log file read so far.
        /// It stays empty until some file with content has been read, which lets a later instance
        /// retry the read.
        /// </summary>
        static string logFilesContent = string.Empty;
        static string logsDirectory = "C:\\programdata\\Symantec\\SMP\\Logs";
        static bool logFilesFound = false;

        override internal cAutoDiagnostic runTest()
        {
            try
            {
                if (logFilesContent == string.Empty)
                {
                    //This may or may not be populated. Continue if an exception was thrown
                    try
                    {
                        // HKEY_LOCAL_MACHINE on 64bit will translate to HKLM\Software\Wow6432Node
                        RegistryKey rlogKey = Registry.LocalMachine.OpenSubKey(NSLogKeyString);
                        // A missing key leaves the default folder. A missing FilePath value makes
                        // GetValue return null, so ToString throws and the empty catch keeps the
                        // default as well.
                        if (rlogKey != null)
                        {
                            logsDirectory = rlogKey.GetValue("FilePath").ToString();
                        }
                    }
                    catch (Exception)
                    {
                    }

                    DateTime startLogTest = DateTime.Now;


                    DirectoryInfo d = new DirectoryInfo(logsDirectory);

                    if (System.IO.Directory.Exists(logsDirectory))
                    {
                        FileInfo[] Files = d.GetFiles("a*.log"); //Getting log files
                        foreach (FileInfo file in Files)
                        {
                            //Only report on log files updated in the last 7 days
                            if (file.LastWriteTime > DateTime.Now - TimeSpan.FromDays(7))
                            {
                                // Reached only for files written within the last seven days: one
                                // written six days ago is read, one written eight days ago is
                                // skipped.
                                logFilesFound = true;
                                using (StreamReader logFileText = new StreamReader(file.FullName))
                                {
                                    logFilesContent += logFileText.ReadToEnd();
                                }
                                // Elapsed time is checked after each file is appended, so the file
                                // that crosses two seconds is still kept and only later files are
                                // skipped.
                                testRunTime = DateTime.Now - startLogTest;

                                //Abort reading log files if it is taking too long
                                if (testRunTime > TimeSpan.FromSeconds(2))
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
                
                //report on test results
                if (!logFilesFound)
                {
                    // logFilesFound is static too, so once any instance has found a recent file,
                    // every later instance goes on to the search instead of landing here.
                    errorLevel = eAutoErrorLevel.eTestException;
                    testResults = String.Format("No current logs found at default location: \"{0}\" AND date > \"{1}\"", logsDirectory, DateTime.Now - TimeSpan.FromDays(7));
                }
                else
                {
                    //search log files content for the text
                    if (logFilesContent.Contains(logTextToSearchFor))
                    {
                        // Reached when the combined text contains the search text; Contains is an
                        // ordinal, case-sensitive match, and an empty search text always matches.
                        errorLevel = eAutoErrorLevel.Verify;
                        testResults = String.Format("Found log file text matching KB \"{0}\".  You may wish to investigate.  (Log search: \"{1}\")", KB.ToUpper(), logTextToSearchFor);
                    }
                    else
                    {
                        errorLevel = eAutoErrorLevel.Information;
                        testResults = String.Format("Log files searched for KB \"{0}\" symptoms.  None found.", KB.ToUpper());
                    }
                }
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
