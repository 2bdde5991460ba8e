/*
 * Flags KnownAs merge-key lookups that match the HP or MS patterns. The summary query does the
 * classification in SQL and returns one row with a summary text and an errorlevel: 2 when no
 * lookup matches and 1 otherwise. runTest copies that row into errorLevel and testResults.
 */
using System;
using System.Data.SqlClient;
using System.Management;
using System.Windows.Forms;

namespace SMPDiag
{
	class cTestKnownAs : cAutoDiagnostic
	{
		/// <summary>
		/// Neither pattern contains % or _, so LIKE compares them as literal text: only Lookup
		/// values equal to .*HP.* or .*MS.* are counted, subject to the collation's case rules.
		/// </summary>
		private const string SQlQuery = "declare @knownasConcernCount as int" +
										"\r\n" +
										"\r\nselect @knownasConcernCount = COUNT(Lookup)" +
										"\r\nfrom KnownAsRegEx" +
										"\r\nwhere Lookup like '.*HP.*' or Lookup like '.*MS.*' " +
										"\r\n" +
										"\r\nif @knownasConcernCount = 0" +
										"\r\nbegin" +
										"\r\n	select 'Common KnownAs merge keys appear correct' as summary, 2 as errorlevel" +
										"\r\nend" +
										"\r\nelse" +
										"\r\nbegin" +
										"\r\n	select 'Generic KnownAs merge keys found' as summary, 1 as errorlevel" +
										"\r\nend";

		/// <summary>
		/// Lists the same rows the count considered, for the details view.
		/// </summary>
		private const string detailsSQlQuery = @"select * " +
												"\r\nfrom KnownAsRegEx" +
												"\r\nwhere Lookup like '.*HP.*' or Lookup like '.*MS.*' ";

		private Int64 resultCount = 0;

		public cTestKnownAs()
		{
			setKB(@"TECH189223");
			baseSQlQuery = SQlQuery;
			baseDetailsSQlQuery = detailsSQlQuery;
			category = eTestCategory.PATCH;
			setAdditionalTestInfo("The KnownAs key is used to merge products and components.  An example of an ambiguous knownas lookup key is using ‘*ms*’ for Microsoft.  If this key exists, 'Adobe Systems' includes the letters ms and will be assigned as a Microsoft Vendor.  " + "\r\n" + "Note: This is only an example. Adobe Systems resolves to another key first.");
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
					if (reader["errorLevel"] != null)
					{
						// The SQL integer is cast straight to eAutoErrorLevel, so the 2 and 1
						// returned by the summary query must keep lining up with that enum's
						// values.
						errorLevel = (eAutoErrorLevel)int.Parse(reader["errorLevel"].ToString());
					}
					else
					{
						resultCount = Int64.Parse(reader["errorlevel"].ToString());
						errorLevel = resultCount > 0 ? eAutoErrorLevel.Verify : eAutoErrorLevel.Information;
					}

					if (reader["summary"] != null)
					{
						testResults = reader["summary"].ToString();
					}
					else
					{
						testResults = string.Format(": {0:n0}", resultCount);
					}
					// Only the first row is used, and the query returns exactly one.
					break;
				}
				cleanUpSQLConnection();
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
