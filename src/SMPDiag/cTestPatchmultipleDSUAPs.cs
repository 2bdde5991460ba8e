/*
 * Counts computers that fall in the targets of more than one enabled policy of one item class, and
 * marks any such computer for verification. Both queries sit behind an IF EXISTS, so they only
 * return a result set when that class has more than one enabled applies-to entry. Otherwise
 * runTest reads nothing and reports the count it already holds. The detail query lists each such
 * computer with its policy count.
 */
using System;

namespace SMPDiag
{
    class cTestPatchmultipleDSUAPs : cAutoDiagnostic
    {

        /// <summary>
        /// The guard counts joined applies-to rows, so one policy with two targets also passes it;
        /// the inner query still requires two distinct policy guids per computer. Example: a
        /// computer in the targets of P1 and P2 adds 1, while one only in P1 adds nothing.
        /// </summary>
        const string SQlQuery = @"if exists ((
		select COUNT (ic.Guid) 
		from ItemClass ic
		join ItemActive ia on ia.Guid = ic.Guid
			   join ItemAppliesTo iat on iat.ItemGuid = ia.Guid
		where ClassGuid = '5E5BDE22-C290-4A94-A36C-C5076DA6D565' 
		and ia.Enabled = 1
		having COUNT (ic.Guid) > 1))
	begin
		select  count (*) 'Count of computers in two or more Software Update Agent Configuration Policies'
		from (select rtcc.ResourceGuid
		from Item i
			   join ItemClass ic on ic.Guid = i.Guid
			   join ItemActive ia on ia.Guid = i.Guid
			   join ItemAppliesTo iat on iat.ItemGuid = i.Guid
			   join ResourceTargetMembershipCache rtcc on rtcc.ResourceTargetGuid = iat.ResourceTargetGuid
		where ia.Enabled = 1
			   and ic.ClassGuid in ('5E5BDE22-C290-4A94-A36C-C5076DA6D565')--Altiris.PatchManagementCore.Policies.PatchAgentPolicy
		group by rtcc.ResourceGuid
		having COUNT (distinct i.Guid) > 1) a
	end";

        /// <summary>
        /// Groups by computer name, so computers sharing a name are merged into one row; HAVING
        /// keeps names linked to two or more distinct enabled policies.
        /// </summary>
        const string detailsSQlQuery = @"if exists ((
		select COUNT (ic.Guid) 
		from ItemClass ic
		join ItemActive ia on ia.Guid = ic.Guid
			   join ItemAppliesTo iat on iat.ItemGuid = ia.Guid
		where ClassGuid = '5E5BDE22-C290-4A94-A36C-C5076DA6D565' 
		and ia.Enabled = 1
		having COUNT (ic.Guid) > 1))
	begin
		select distinct vc.Name as 'Computer Name', count (ia.Guid) 'Number of policies'
		from ItemActive ia 
			   join ItemAppliesTo iat on iat.ItemGuid = ia.Guid
			   join ResourceTargetMembershipCache rtcc on rtcc.ResourceTargetGuid = iat.ResourceTargetGuid
			   join vRM_Computer_Item vc on vc.Guid = rtcc.ResourceGuid
		where ia.Enabled = 1
			   and 
			   ia.Guid in (select Guid from ItemClass where ClassGuid = '5E5BDE22-C290-4A94-A36C-C5076DA6D565')--Altiris.PatchManagementCore.Policies.PatchAgentPolicy
		group by vc.Name
		having COUNT (distinct ia.Guid) > 1
	end";


        long resultCount = 0;

        public cTestPatchmultipleDSUAPs()
        {
           
            setKB("HOWTO56242");

            //assign the queries for display
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;

           

            category = eTestCategory.PATCH;
            setConsoleLinkItemGuid(new Guid("16187fde-4a45-40fe-a6e6-7afea6739553"));

            setAdditionalTestInfo("This is testing to verify that computers are only in one Software Update Agent Configuration Policy. If a computer exists in more than one policy it can cause unexpected results.");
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
                    // When the guard fails there is no row to read, and resultCount keeps its
                    // prior value, which starts at 0.
                    resultCount =  long.Parse(reader[0].ToString());
                }

                cleanUpSQLConnection();

                // Any positive count, even 1, gives Verify; 0 gives Information.
                errorLevel = resultCount > 0 ? eAutoErrorLevel.Verify : eAutoErrorLevel.Information;
                testResults = String.Format("Computers in multiple DSUAPs: {0:n0}", resultCount);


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
