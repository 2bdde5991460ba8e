/*
 * Checks the Symantec Management Platform's CoreSettings.config against fixed minimums and reports
 * through the inherited errorLevel and testResults fields. runTest streams the XML once and, for
 * every customsetting element, compares five known keys with the constants below. Each shortfall
 * appends a message and raises the level to Verify. If nothing was flagged, the level becomes
 * Information with a short "scanned" message. Any exception, including a value that does not
 * parse, replaces everything gathered so far with an eTestException message.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.IO;

namespace SMPDiag
{
	class cTestCoreSettings : cAutoDiagnostic
	{
		const string coreSettingsFile = @"C:\ProgramData\Symantec\SMP\Settings\CoreSettings.config";

		/// <summary>
		/// Minimum values for the cache keys: a setting below its constant is flagged, and one
		/// equal to or above it passes.
		/// </summary>
		private const long ItemCacheSizeRecommendation = 10000L;
		private const long ClientPolicyCacheMaxSizeRecommendation = 9000L;
		private const long StringCacheSizeRecommendation = 50000L;
		private const long SecurityCacheSizeRecommendation = 100000L;

		string result = string.Empty;
		string SQlQuery = string.Empty;

		public cTestCoreSettings()
		{

			this.setKB("TECH45258");
			this.category = eTestCategory.SMP;
			setAdditionalTestInfo("Increasing cashe size improves overall SMP performance when set optimally.");
		}

		internal override cAutoDiagnostic runTest()
		{
			FileStream fw = null;

			try
			{
				// Both outputs are reset first because messages are appended with += and the eNone
				// check at the end depends on starting clean.
				this.testResults = string.Empty;
				this.errorLevel = eAutoErrorLevel.eNone;

				// FileShare.ReadWrite lets the file be opened even while another process has it
				// open for writing.
				fw = new FileStream(
					cTestCoreSettings.coreSettingsFile
					, FileMode.Open
					,FileAccess.Read
					, FileShare.ReadWrite
					);
					
				using (XmlReader reader = XmlReader.Create(fw))
				{
					XmlWriterSettings outSettings = new XmlWriterSettings();
					outSettings.Indent = true;

					using (XmlWriter writer = XmlWriter.Create(new StringBuilder(), outSettings))
					{
						while (reader.Read())
						{
							switch (reader.NodeType)
							{
								case XmlNodeType.Element:
									// Element names match case-insensitively, but the key values
									// in the switch below must match exactly, so a key written
									// with other casing is ignored.
									if (reader.Name.ToLower() == "customsetting")
									{
										if (reader["key"] != null)
										{
											switch (reader["key"].ToString())
											{
												case "EnableNSEventLog":
													if (reader["value"] != null)
													{
														// Only an explicit false flags the setting. A
														// missing value attribute is skipped, while text
														// that is neither true nor false throws and ends the
														// test in the catch block.
														if (!(bool.Parse(reader["value"].ToString())))
														{
															this.errorLevel = eAutoErrorLevel.Verify;
															this.testResults += string.Format("EnableNSEventLog should be enabled.  ");
														}
													}


													break;

												case "ItemCacheSize":

													if (reader["value"] != null)
													{
														long value = long.Parse(reader["value"].ToString());

														// Example: value="5000" adds "ItemCacheSize = 5,000
														// (recommend >= 10,000); ", with n0 inserting group
														// separators for the current culture. A key that
														// appears twice is checked and reported twice.
														if (value < cTestCoreSettings.ItemCacheSizeRecommendation)
														{
															this.errorLevel = eAutoErrorLevel.Verify;
															this.testResults += string.Format("ItemCacheSize = {0:n0} (recommend >= {1:n0}); ", value, cTestCoreSettings.ItemCacheSizeRecommendation);
														}
													}
													break;

												case "ClientPolicyCacheMaxSize":

													if (reader["value"] != null)
													{
														long value = long.Parse(reader["value"].ToString());

														if (value < cTestCoreSettings.ClientPolicyCacheMaxSizeRecommendation)
														{
															this.errorLevel = eAutoErrorLevel.Verify;
															this.testResults += string.Format("ClientPolicyCacheMaxSize = {0:n0} (recommend >= {1:n0}); ", value, cTestCoreSettings.ClientPolicyCacheMaxSizeRecommendation);
														}
													}

													break;

												case "StringCacheSize":
													if (reader["value"] != null)
													{
														long value = long.Parse(reader["value"].ToString());

														if (value < cTestCoreSettings.StringCacheSizeRecommendation)
														{
															this.errorLevel = eAutoErrorLevel.Verify;
															this.testResults += string.Format("StringCacheSize = {0:n0} (recommend >= {1:n0}); ", value, cTestCoreSettings.StringCacheSizeRecommendation);
														}
													}
													break;

												case "SecurityCacheSize":
													if (reader["value"] != null)
													{
														long value = long.Parse(reader["value"].ToString());

														if (value < cTestCoreSettings.SecurityCacheSizeRecommendation)
														{
															this.errorLevel = eAutoErrorLevel.Verify;
															this.testResults += string.Format("SecurityCacheSize = {0:n0} (recommend >= {1:n0}); ", value, cTestCoreSettings.SecurityCacheSizeRecommendation);
														}
													}
													break;


											}
										}
									}

									break;
							}
						}
					}
				}

				// Still eNone means nothing was flagged, which includes a file where none of the
				// five keys is present.
				if (this.errorLevel == eAutoErrorLevel.eNone)
				{
					this.errorLevel = eAutoErrorLevel.Information;
					this.testResults = string.Format("Coresettings.config scanned.");
				}

			}
			catch (Exception ex)
			{
				this.errorLevel = eAutoErrorLevel.eTestException;
				this.testResults = string.Format("Unable to complete this test: \"{0}\" {1}", this.ToString(), ex.Message);
			}
			finally
			{
				// XmlReader.Create does not close a stream it was handed by default, so the
				// FileStream is closed here, also when opening or parsing failed.
				if (fw != null)
				{
					fw.Close();
				}
			}
			return this;
		}
	}
}
