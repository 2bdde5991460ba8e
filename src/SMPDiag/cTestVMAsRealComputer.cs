/*
 * Counts virtual machine records whose computer record carries the resource type marked in the
 * queries as physical computer, and grades any such count as Verify. The constructor hands both
 * queries to the base class. runTest runs the count on openSQLConnection's command, sets
 * errorLevel and testResults, and returns itself, reporting any exception as eTestException.
 */
using System;

namespace SMPDiag
{
    class cTestVMAsRealComputer : cAutoDiagnostic
    {
        private const string SQlQuery =
@"SELECT COUNT (DISTINCT vm.Guid)
	FROM vRM_Virtual_Machine vm
		JOIN vRM_Computer c ON c.Guid = vm.Guid
	WHERE c.ResourceTypeGuid = '493435F7-3B17-4C4C-B07F-C23E7AB7781F'--Physical Computer";
        /// <summary>
        /// The LEFT JOIN keeps machines without an identification row, whose domain then shows as
        /// an empty string; rows are ordered by name, then by GUID.
        /// </summary>
        private const string detailsSQlQuery =
@"SELECT DISTINCT vm.Guid, vm.Name 'Computer Name', ISNULL (ident.Domain, '') as 'Domain'
	FROM vRM_Virtual_Machine vm
		JOIN vRM_Computer c ON c.Guid = vm.Guid
		LEFT JOIN Inv_AeX_AC_Identification ident ON ident._ResourceGuid = vm.Guid
	WHERE c.ResourceTypeGuid = '493435F7-3B17-4C4C-B07F-C23E7AB7781F'--Physical Computer
	ORDER BY 2, 1";

        private long resultCount = 0;

        public cTestVMAsRealComputer()
            : base()
        {
            setKB("");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.SMP;
            setAdditionalTestInfo("This test counts the virtual machines that the CMDB also holds as physical computers.  Such a computer is reported and licensed as physical hardware.");
        }

        internal override cAutoDiagnostic runTest()
        {
            try
            {
                openSQLConnection();
                command.CommandText = SQlQuery;
                reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // An aggregate with no GROUP BY returns exactly one row, so this loop reads a
                    // single value.
                    resultCount = Int64.Parse(reader[0].ToString());
                }
                cleanUpSQLConnection();

                errorLevel = resultCount > 0 ? eAutoErrorLevel.Verify : eAutoErrorLevel.Information;
                testResults = String.Format("Virtual machines recorded as physical computers: {0:n0}", resultCount);
            }
            catch (Exception e)
            {
                errorLevel = eAutoErrorLevel.eTestException;
                testResults = String.Format("Unable to complete this test: \"{0}\" {1}", ToString(), e.Message);
            }
            return this;
        }
    }
}
