/*
 * Compares, for each computer, the forward server recorded as origin and as source through the
 * ItemNSSource and OriginNSSourceNS tables, and reports how many disagree. runTest runs only the
 * summary query and takes the errorLevel and summary columns of its first row. The details query
 * is handed to the base class through baseDetailsSQlQuery.
 */
using System;

namespace SMPDiag
{
	class cTestForwardServerIds : cAutoDiagnostic
    {
        private const string SQlQuery = "IF @isParent=1 BEGIN (SELECT [summary] = 'ForwardServer Id test skipped, this is a Parent Server', [errorLevel] = 3) RETURN END\r\nelse\t\r\n\tbegin\r\n\t\tselect [summary] = 'Forward Server Id missmatches: ' + CAST (COUNT (DISTINCT c.Guid) AS nvarchar (100))\r\n\t\t\t,case\r\n\t\t\t\twhen COUNT (distinct c.Guid) > 0 then 1\r\n\t\t\t\telse 2\r\n\t\t\t end as [errorLevel]\r\n\t\tfrom vRM_Computer c \r\n\t\t\tjoin ItemNSSource ins on ins.ItemGuid = c.Guid\r\n\t\t\tjoin OriginNSSourceNS onsn on onsn.Id = ins.OriginNSSourceNSId\r\n\t\t\tjoin ForwardServer fs on fs.Guid = onsn.OriginNSGuid \r\n\t\t\tjoin ForwardServer fs2 on fs2.Guid = onsn.SourceNSGuid\r\n\t\twhere fs.Guid <> fs2.Guid\r\n\tend ";
        /// <summary>
        /// Lists each mismatched computer with both forward server names, limited to computers
        /// marked managed in vComputerResource.
        /// </summary>
        private const string detailsSQlQuery = "IF @isParent=1 BEGIN (SELECT [summary] = 'ForwardServer Id test skipped, this is a Parent Server', [errorLevel] = 3) RETURN END\r\nelse\t\r\n\tbegin\r\n\t\tselect c.Name, fs.Name as 'OriginNSSourceNS table value', fs2.Name as 'ItemNSSource table value'\r\n\t\tfrom vRM_Computer_Item c \r\n\t\t\tjoin vComputerResource vcr on vcr.Guid = c.Guid\r\n\t\t\t\tand vcr.IsManaged = 1\r\n\t\t\tjoin ItemNSSource ins on ins.ItemGuid = c.Guid\r\n\t\t\tjoin OriginNSSourceNS onsn on onsn.Id = ins.OriginNSSourceNSId\r\n\t\t\tjoin ForwardServer fs on fs.Guid = onsn.OriginNSGuid \r\n\t\t\tjoin ForwardServer fs2 on fs2.Guid = onsn.SourceNSGuid\r\n\t\twhere fs.Guid <> fs2.Guid\r\n\tend";

        public cTestForwardServerIds()
        {
            setKB("TECH202991");
            this.baseSQlQuery = SQlQuery;
            this.baseDetailsSQlQuery = detailsSQlQuery;
            this.category = eTestCategory.SMP;
            this.setAdditionalTestInfo("The Symantec_CMDB stores a server ID indicating the server that the resource belongs to in two locaitons. \r\n\r\nThis test looks for any resources where these values do not match.  \r\n\r\nThis can cause a problem when looking at the details of a task as it may look to the incorrect server for the information.");
        }

		internal override cAutoDiagnostic runTest()
		{
			try
			{
				base.openSQLConnection();
				command.CommandText = SQlQuery;
				reader = command.ExecuteReader();
				while (reader.Read())
				{
                    // The integer is cast straight to eAutoErrorLevel, so the codes the query
                    // returns must line up with the enum's numeric values. If no row comes back,
                    // errorLevel and testResults keep whatever they held before the call.
                    errorLevel = (eAutoErrorLevel)int.Parse(reader["errorLevel"].ToString());
					this.testResults = reader["summary"].ToString();
					break;                    
				}
				
				cleanUpSQLConnection();
			}
			catch (Exception ex)
			{
				this.errorLevel = eAutoErrorLevel.eTestException;
				this.testResults = "Unable to complete this test: \"" + this.ToString() + "\" " + ex.Message;
			}
			return this;
		}
    }
}
