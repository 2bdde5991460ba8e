/*
 * Checks whether the patch product's license needs attention. A license needs attention when its
 * AUP or termination date has arrived or passed, or when more licenses are in use than are owned.
 * The summary query returns rows only for products in that state, each with a summary text and
 * errorlevel 1. runTest takes the first row, and when none comes back, errorLevel and testResults
 * are left unchanged.
 */
using System;
using System.Data.SqlClient;
using System.Management;
using System.Windows.Forms;

namespace SMPDiag
{
	class cTestPatchLicenseData : cAutoDiagnostic
	{
		/// <summary>
		/// coalesce prefers AupDate over TerminationDate, and a DATEDIFF in days below 1 means that
		/// date is today or earlier. Example: a date tomorrow gives 1 and passes the date check,
		/// but TotalCount 100 with LicenseInUseCount 105 still flags the row. The WHERE clause
		/// repeats the same condition, so returned rows always carry Needs Attention and 1.
		/// </summary>
		private const string SQlQuery = "select 'Patch License Status: ' + case when ((DATEDIFF(day, getdate(), coalesce ([AupDate], ls.TerminationDate)) < 1) or (ls.TotalCount < ls.LicenseInUseCount)) then 'Needs Attention' else 'OK' end AS 'Summary', " +
										"\r\n      case " +
										"\r\n            when ((DATEDIFF(day, getdate(), coalesce ([AupDate], ls.TerminationDate)) < 1) or (ls.TotalCount < ls.LicenseInUseCount)) then 1" +
										"\r\n            else 2" +
										"\r\n      end" +
										"\r\n      as 'errorlevel'" +
										"\r\n	from LicenseStatus ls" +
										"\r\n		join vProduct vp on vp.Guid = ls.ProductGuid" +
										"\r\n	where ls.ProductGuid in ('C6D19F78-1434-49AC-BEC8-D18255E99F57'--Altiris Patch Management Solution for Windows" +
										"\r\n                        , 'C6D19F78-1434-49AC-BEC8-D18255E99F57')--Altiris Patch Management Solution(Core)" +
										"\r\n       and ((DATEDIFF(day, getdate(), coalesce ([AupDate], ls.TerminationDate)) < 1) or (ls.TotalCount < ls.LicenseInUseCount))";

		/// <summary>
		/// Shows status, counts and dates whatever the state. The days-remaining column is clamped
		/// at 0, so an expired date shows 0 rather than a negative number.
		/// </summary>
		private const string detailsSQlQuery = @"select  ls.Status, ls.TotalCount, ls.LicenseInUseCount, " +
												"\r\n	coalesce ([AupDate], ls.TerminationDate, '--') as [AupDate]," +
												"\r\n	case when DATEDIFF(day, getdate(), coalesce ([AupDate], ls.TerminationDate)) > 0 then DATEDIFF(day, getdate(), coalesce ([AupDate], ls.TerminationDate)) else 0 end as [AUPDaysRemaining]" +
												"\r\n	from LicenseStatus ls" +
												"\r\n		join vProduct vp on vp.Guid = ls.ProductGuid" +
												"\r\n	where ls.ProductGuid in ('C6D19F78-1434-49AC-BEC8-D18255E99F57'--Altiris Patch Management Solution for Windows" +
												"\r\n                        , 'C6D19F78-1434-49AC-BEC8-D18255E99F57')--Altiris Patch Management Solution(Core)";

		private Int64 resultCount = 0;


		public cTestPatchLicenseData()
		{
			setKB(@"HOWTO55924");
			baseSQlQuery = SQlQuery;
			baseDetailsSQlQuery = detailsSQlQuery;
			setConsoleLinkItemGuid(new Guid("4ce7a8e0-dc95-4a83-be9e-ee47a98da78c"));
			category = eTestCategory.PATCH;
			setAdditionalTestInfo("Licensing is critical for Patch Management to be capable of working as designed.  Once all licenses have been consumed new agents will no longer return Patch Inventory data or Install updates.  AUP also needs to be current to continue getting updated PMImport data. ");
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
					// The errorlevel integer is cast directly to eAutoErrorLevel, so the 1
					// produced in SQL must match the intended enum member.
					errorLevel = (eAutoErrorLevel)int.Parse(reader["errorLevel"].ToString());
					testResults = reader["summary"].ToString();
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
