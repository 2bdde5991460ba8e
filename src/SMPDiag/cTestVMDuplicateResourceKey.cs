/*
 * Counts computer resources that share a ResourceKey value with another resource, and reports the
 * count as a diagnostic. runTest runs the count query through the base class's connection and
 * stores the number. It sets Verify when the count is positive and Information otherwise, and the
 * count always appears in the message. An exception becomes an eTestException result instead.
 */
using System;
using System.Windows.Forms;

namespace SMPDiag
{
    class cTestVMDuplicateResourceKey : cAutoDiagnostic
    {
        #region SQL Statements
        /// <summary>
        /// The inner query finds key values held by more than one distinct resource, and only keys
        /// of resources in vRM_Computer qualify. Because the KeyName filter is commented out, every
        /// key name counts. The outer count covers every resource holding such a value. For
        /// example, if value X sits on R1 and R2, the result is 2.
        /// </summary>
        const string SQlQuery =
@"       select count (distinct ResourceGuid)
       from ResourceKey 
       where KeyValue in
             (
                    select distinct KeyValue
                    from ResourceKey rk
                    join vRM_Computer c on c.Guid = rk.ResourceGuid
                    --where KeyName in ('name.domain', 'fqdn', 'uniqueid')
                    group by KeyValue
                    having COUNT (distinct ResourceGuid) > 1
             )";
        
        /// <summary>
        /// Names each resource behind those shared key values. It labels a resource Physical
        /// Computer when its type matches the fixed GUID, and Virtual Machine otherwise.
        /// </summary>
        const string detailsSQlQuery =
@"select r.Name,case when r.ResourceTypeGuid = '493435F7-3B17-4C4C-B07F-C23E7AB7781F' then 'Physical Computer' else 'Virtual Machine' end
       from vRM_Computer_Item r
       where r.Guid in 
             (
                    select ResourceGuid
                    from ResourceKey 
                    where KeyValue in
                           (
                                 select distinct KeyValue
                                 from ResourceKey rk
                                 join vRM_Computer c on c.Guid = rk.ResourceGuid
                                 --where KeyName in ('name.domain', 'fqdn')
                                 group by KeyValue
                                 having COUNT (distinct ResourceGuid) > 1
                           )
             )
       order by 1, 2 desc ";
        #endregion

        private Int64 duplicateVMs = 0;


        public cTestVMDuplicateResourceKey()
        {
            setKB("TECH205163");
            this.baseSQlQuery = SQlQuery;
            this.baseDetailsSQlQuery = detailsSQlQuery;
            this.category = eTestCategory.SMP;
        }

        internal override cAutoDiagnostic runTest()
        {
            try
            {
                openSQLConnection();
                this.command.CommandText = SQlQuery;
                this.reader = command.ExecuteReader();

                while (this.reader.Read())
                {
                    // The count query returns a single row, so the loop assigns the value once.
                    this.duplicateVMs = Int64.Parse(this.reader[0].ToString());
                }
                cleanUpSQLConnection();

                if (this.duplicateVMs > 0)
                {
                    this.errorLevel = eAutoErrorLevel.Verify;
                }
                else
                {
                    this.errorLevel = eAutoErrorLevel.Information;
                }

                // The {0:n0} format adds group separators to the count, so 1234 appears as 1,234
                // under a culture that uses commas.
                this.testResults = String.Format(@"Duplicate computers/virtuals detected from ResourceKey: {0:n0}", duplicateVMs);
            }
            catch (Exception Err)
            {
                this.errorLevel = eAutoErrorLevel.eTestException;
                this.testResults = String.Format(@"Unable to complete this test: ""{0}"" {1}", this.ToString(), Err.Message);
            }

            return this;
        }
    }
}
