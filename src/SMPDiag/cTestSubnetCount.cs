/*
 * Compares the number of subnet resources with five times the number of distinct subnets that
 * agents report. The query's own summary text and level code become the result. Only the first row
 * is read, and any failure sets the exception level with a message naming the test.
 */
using System;
using System.Windows.Forms;

namespace SMPDiag
{
    class cTestSubnetCount : cAutoDiagnostic
    {
        /// <summary>
        /// Example: 10 distinct agent subnets give 50; with 60 subnet resources, 50 &lt; 60 yields
        /// 1, otherwise the level is 2.
        /// </summary>
        private const string SQlQuery = @" declare @TotalSubnetResources as int
declare @TotalSubnetsReportedbyAgent as int

set @TotalSubnetResources = 
(select COUNT (*) 
from RM_ResourceSubnet)

set @TotalSubnetsReportedbyAgent =
(select count (distinct Subnet) * 5 from Inv_AeX_AC_TCPIP)

select 'Subnet resources vs Agent reported subnets: ' + cast (@TotalSubnetResources as nvarchar (20)) + ' - ' + cast (@TotalSubnetsReportedbyAgent as nvarchar (20)) as 'Summary' 
            ,case 
            when @TotalSubnetsReportedbyAgent < @TotalSubnetResources then 1
            else 2
      end
      as 'errorlevel'";
        private const string detailsSQlQuery = @"";

        public cTestSubnetCount()
        {
            setKB("TECH201013");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            setConsoleLinkItemGuid(new Guid("651cd683-9d66-2df5-8b89-02ae705e8efb"));
            category = eTestCategory.SMP;
        }

        internal override cAutoDiagnostic runTest()
        {
            try
            {
                openSQLConnection();
                command.CommandText = SQlQuery;
                reader = command.ExecuteReader();

                // Handle all result fieldsin the result
                while (reader.Read())
                {
                    // The code 1 or 2 is cast straight to eAutoErrorLevel, so its meaning depends
                    // on that enum's numbering.
                    errorLevel = (eAutoErrorLevel)int.Parse(reader["errorLevel"].ToString());
                    testResults = reader["summary"].ToString();
                    // Stops after the first row, since the query returns a single summary row.
                    break;
                }

                cleanUpSQLConnection();

            }
            catch (Exception testException)
            {
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = string.Format("Unable to complete this test: \"{0}\" {1}", ToString(), testException.Message);
            }

            return this;
        }
    }
}
