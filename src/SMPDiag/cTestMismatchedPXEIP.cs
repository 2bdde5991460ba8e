/*
 * Finds servers in the PXE server list whose recorded IP address differs from an address in their
 * TCP/IP inventory, and raises Action when any are found. The query returns a listing rather than
 * a total, so runTest counts by stepping through its rows. The detail query is empty, so only this
 * listing is registered for display.
 */
using System;

namespace SMPDiag
{
    class cTestMismatchedPXEIP : cAutoDiagnostic
    {


        /// <summary>
        /// One row per server and inventory address that does not match; Comment marks servers
        /// reporting more than one address. A server with a matching address A and another address
        /// B yields one row, for B.
        /// </summary>
        const string SQlQuery = @"--Displays mismatched IP addresses in PXE Servers
            SELECT 
            vci.Name AS 'Server Name'
            , sbs.IPAddress AS 'PXE Server IP Address'
            , ip.[IP Address] AS 'Last Reported IP address'
            , [Comment] = CASE
	            WHEN ip2._ResourceGuid IS NOT NULL THEN 'Multiple NICs'
	            ELSE 'Single NIC'
            END 
	            FROM sbs_ServerList sbs
		            JOIN vRM_Computer_Item vci on vci.Guid = sbs.Guid
		            JOIN Inv_AeX_AC_TCPIP ip on ip._ResourceGuid = sbs.Guid
		            LEFT JOIN
			            (
			            SELECT _ResourceGuid
				            FROM Inv_AeX_AC_TCPIP
				            GROUP BY _ResourceGuid having COUNT ([IP Address]) > 1
			            )ip2 ON ip2._ResourceGuid = ip._ResourceGuid
	            WHERE sbs.IPAddress <> ip.[IP Address]";

        const string detailsSQlQuery = @"";

        public cTestMismatchedPXEIP()
        {
            //setting info for link and sql queries

           setKB("TECH203993");
            
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            setConsoleLinkItemGuid(new Guid("74f1cce3-8139-42b8-b8f6-9f6f59f5f25b"));
            

            category = eTestCategory.DS;
            
          }

        internal override cAutoDiagnostic runTest()
        {
           
            int counter = 0;

            try
            {

                
                openSQLConnection();

                command.CommandText = SQlQuery;
                reader = command.ExecuteReader();


                while (reader.Read())
                {
                    // Counts rows, not servers, so a server with several non-matching addresses
                    // adds one per address.
                    counter++;
                }

                cleanUpSQLConnection();

                if (counter > 0)
                {
                    errorLevel = eAutoErrorLevel.Action;
                }
                else
                {
                    errorLevel = eAutoErrorLevel.Information;
                }

                testResults = String.Format("Mismatched PXE IP Addresses: {0:n0}", counter);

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
