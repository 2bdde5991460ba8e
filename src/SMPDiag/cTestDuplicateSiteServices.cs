/*
 * Counts computers that are associated with more than one parent resource of the same resource
 * type through the association marked as site service to computer, and grades any such computer as
 * Action. The constructor passes both queries to the base class. runTest runs only the count over
 * openSQLConnection's command, sets errorLevel and testResults, and returns itself, turning any
 * exception into an eTestException result.
 */
using System;

namespace SMPDiag
{
    class cTestDuplicateSiteServices : cAutoDiagnostic
    {
        /// <summary>
        /// The inner query yields one row per computer and duplicated resource type, so the outer
        /// DISTINCT counts each computer once; for example, a computer with two duplicated types
        /// still adds 1.
        /// </summary>
        private const string SQlQuery =
@"SELECT COUNT (DISTINCT dup.ComputerGuid)
	FROM 
	(
		SELECT ra.ChildResourceGuid AS ComputerGuid
			FROM ResourceAssociation ra
				JOIN vRM_Resource_Item ss ON ss.Guid = ra.ParentResourceGuid
			WHERE ra.ResourceAssociationTypeGuid = '5F00E96B-93F3-41F0-94A7-7DBBB8AEF841'--Site Service To Computer
			GROUP BY ra.ChildResourceGuid, ss.ResourceTypeGuid
			HAVING COUNT (DISTINCT ra.ParentResourceGuid) > 1
	) dup";
        /// <summary>
        /// One row per computer name and resource type name, with the number of distinct parent
        /// resources of that type.
        /// </summary>
        private const string detailsSQlQuery =
@"SELECT vc.Name 'Computer Name'
, rt.Name 'Site Service'
, COUNT (DISTINCT ra.ParentResourceGuid) 'Count'
	FROM ResourceAssociation ra
		JOIN vRM_Resource_Item ss ON ss.Guid = ra.ParentResourceGuid
		JOIN ResourceType rt ON rt.Guid = ss.ResourceTypeGuid
		JOIN vRM_Computer_Item vc ON vc.Guid = ra.ChildResourceGuid
	WHERE ra.ResourceAssociationTypeGuid = '5F00E96B-93F3-41F0-94A7-7DBBB8AEF841'--Site Service To Computer
	GROUP BY vc.Name, rt.Name
	HAVING COUNT (DISTINCT ra.ParentResourceGuid) > 1
	ORDER BY 1, 2";

        private long resultCount = 0;

        public cTestDuplicateSiteServices()
            : base()
        {
            setKB("");
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
            category = eTestCategory.SMP;
            setAdditionalTestInfo("A site server should hold each site service once.  This test counts the computers that hold the same kind of site service more than once.");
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

                errorLevel = resultCount > 0 ? eAutoErrorLevel.Action : eAutoErrorLevel.Information;
                testResults = String.Format("Site servers with duplicate site services: {0:n0}", resultCount);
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
