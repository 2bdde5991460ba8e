/*
 * Counts computer guids that appear in vRM_Computer with more than one resource type row, and
 * marks any nonzero count for verification. The count query returns its total as text, which
 * runTest parses. The detail query lists up to 100 of those computers with name, domain and
 * resource type.
 */
using System;

namespace SMPDiag
{
    class cTestVMDuplicate : cAutoDiagnostic
    {
        /// <summary>
        /// HAVING COUNT(*) &gt; 0 on the outer aggregate means no row comes back when there are no
        /// duplicates, so the loop below does not run and the count stays at its starting 0.
        /// Example: 3 guids each with two type rows return '3'.
        /// </summary>
        const string SQlQuery = @"SELECT CAST (COUNT (*) AS NVARCHAR (250)) AS 'Data' 
            FROM 
            (
                SELECT Guid
                FROM vRM_Computer
                GROUP BY Guid
                HAVING COUNT (ResourceTypeGuid) > 1
            ) a
            HAVING COUNT (*) > 0";

        /// <summary>
        /// The left join keeps computers that have no identification inventory, showing an empty
        /// Domain; rows sort by name, then type, then guid.
        /// </summary>
        const string detailsSQlQuery = @"SELECT top (100) vc.Guid, vc.Name 'Computer Name', ISNULL (ident.Domain, '') as 'Domain', rt.Name as 'Resource Type'
FROM vRM_Computer_Item vc
left join Inv_AeX_AC_Identification ident on ident._ResourceGuid = vc.Guid
JOIN ResourceType rt ON rt.Guid = vc.ResourceTypeGuid
JOIN
            (
                SELECT Guid
                FROM vRM_Computer
                GROUP BY Guid
                HAVING COUNT (ResourceTypeGuid) > 1
            ) a on a.Guid = vc.Guid
order by 2, 4, 1
";
        



        long duplicateVMs = 0;

        public cTestVMDuplicate()
        {
           
            setKB("TECH173878"); 

            //assign the queries for display
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;

            
            category = eTestCategory.SMP;
        }

        internal override cAutoDiagnostic runTest( )
        {

            try
            {
                openSQLConnection();

                command.CommandText = SQlQuery;
                reader = command.ExecuteReader();

                while (reader.Read())
                {
                    duplicateVMs = long.Parse (reader[0].ToString()) ;
                    
                }

                cleanUpSQLConnection();

               // Any count above 0 gives Verify, otherwise Information; the count is shown either
               // way.
               if (duplicateVMs > 0)
                {
                    errorLevel = eAutoErrorLevel.Verify;
                }
                else
                {
                    errorLevel = eAutoErrorLevel.Information;
                }

                testResults = String.Format("Duplicate computers/virtuals detected: {0:n0}", duplicateVMs);
                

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
