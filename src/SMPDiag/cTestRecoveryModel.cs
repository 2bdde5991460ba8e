/*
 * Reports the recovery model of the database named by @DBName, always at Information level, since
 * no model value is graded.
 */
using System;
using System.Data.SqlClient;
using System.Management;
using System.Windows.Forms;

namespace SMPDiag
{
	class cTestRecoveryModel : cAutoDiagnostic
	{
		private const string SQlQuery = "select recovery_model_desc AS 'Recovery Model'" +
										"\r\nfrom sys.databases" +
										"\r\nwhere name = @DBName";
		
		private const string detailsSQlQuery = @"";

		private string recoveryModel = string.Empty;

		public cTestRecoveryModel()
		{
			setKB(@"HOWTO83931");
			baseSQlQuery = SQlQuery;
			baseDetailsSQlQuery = detailsSQlQuery;
			category = eTestCategory.SQL;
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
					// If no database matches, the loop never runs and the result shows an empty
					// model name.
					recoveryModel = reader[0].ToString();
				}
				cleanUpSQLConnection();

				errorLevel = eAutoErrorLevel.Information;
				testResults = string.Format("'Recovery Model' = {0}", recoveryModel);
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
