/*
 * Flags fixed local drives that are low on free space, reading drive data through DriveInfo rather
 * than SQL. A drive is reported when its free space is at most 5% of its size or below 5 GB. Each
 * reported drive appends an entry to testResults and increments resultCount. The count then
 * selects Verify or Information along with the matching message.
 */
using System;
using System.Management;
using System.Windows.Forms;

namespace SMPDiag
{
    class cTestHDDFreeSpace : cAutoDiagnostic
    {
        string SQlQuery = String.Empty;

        /// <summary>
        /// gig is a decimal billion bytes, so the limit is 5,000,000,000 bytes and reported sizes
        /// are decimal GB.
        /// </summary>
        const double gig = 1000000000;
        const double gigNeeded = gig * 5;
        const double percent = 0.05;


        private Int64 resultCount = 0;


        public cTestHDDFreeSpace()
        {
            setKB("");
            category = eTestCategory.SMP;
        }

        internal override cAutoDiagnostic runTest()
        {
            try
            {
                testResults = string.Empty;
                foreach (System.IO.DriveInfo d in System.IO.DriveInfo.GetDrives())
                {
                    // Skipping drives that are not ready avoids exceptions from their size
                    // properties. Skipping zero-size drives avoids dividing by zero.
                    if (d.IsReady && d.TotalSize>0)
                    {
                        double freeRatio = (((double)d.TotalFreeSpace) / d.TotalSize);
                        // Either condition is enough. For example, a 500 GB drive with 20 GB free
                        // has a ratio of 0.04, so it is reported even though it has more than 5 GB
                        // free.
                        if (freeRatio <= percent || d.TotalFreeSpace < gigNeeded)
                        {
                            // Only fixed drives are listed, and any name containing "a:" is
                            // excluded.
                            if (d.DriveType == System.IO.DriveType.Fixed
                                && !d.Name.ToLower().Contains("a:"))
                            {
                                // The arguments are out of order on purpose: {0} is the name, {2}
                                // the free GB and {1} the percent, which gives for example "C:\ 3
                                // GB 2% free; ".
                                testResults += String.Format("{0} {2:n0} GB {1:n0}% free; ", d.Name, freeRatio * 100, d.TotalFreeSpace / gig);
                                resultCount += 1;
                            }
                        }
                    }
                }
                if (resultCount>0)
                {
                    errorLevel = eAutoErrorLevel.Verify;
                    testResults = String.Format("Low disk space: {0}", testResults);
                    
                }
                else
                {
                    errorLevel = eAutoErrorLevel.Information;
                    testResults = String.Format("No drives with less than {0:n0}% or {1:n0} gig free space.", percent * 100, gigNeeded / gig);
                }
            }
            catch (Exception Err)
            {
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = String.Format(@"Unable to complete this test: ""{0}"" {1}", this.ToString(), Err.Message);
            }
            
            return this;
        }
    }
}
