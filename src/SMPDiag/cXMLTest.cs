/*
 * Builds a diagnostic test from an XML definition and runs it against the database. The
 * constructor parses the XML into fields: the identity attributes, category, console link,
 * explanation, summary and details SQL, a summary template and a list of Operator thresholds. Only
 * after parsing does it hand the two queries to the base class. runTest executes the summary SQL
 * and fills %Column% placeholders in the template from each row. It then applies the threshold
 * operators to that row to set the error level. Any exception during a run becomes an
 * eTestException result, and the connection is cleaned up either way.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace SMPDiag
{
	class cXMLTest : cAutoDiagnostic
	{
		private long resultCount = 0;
		private string SQlQuery = "";
		private string detailsSQlQuery = "";
		private string token = "";
        private string ID = string.Empty;
        private string name = string.Empty;
        private string summary = string.Empty;
		/// <summary>
		/// Operators are evaluated in the order their elements appear in the XML.
		/// </summary>
		private List<Operator> operatorList = new List<Operator>();


		public cXMLTest(string XML)
		{
            // ParseXML must run before the two assignments below, because it is what fills
            // SQlQuery and detailsSQlQuery. In the reverse order, empty queries would reach the
            // base class.
            ParseXML(XML);
            baseSQlQuery = SQlQuery;
            baseDetailsSQlQuery = detailsSQlQuery;
		}

		private void ParseXML(string XML)
		{
            using (XmlReader reader = XmlReader.Create(new StringReader(XML)))
            {
                while (reader.Read())
                {
                    try
                    {
                            if (reader.NodeType == XmlNodeType.Element)
                                switch (reader.Name.ToLower())
                                {
                                    case "test":
                                        // ID, name and KB are required attributes of the test
                                        // element. If one is missing, the indexer returns null and
                                        // the ToString call throws out of the constructor.
                                        ID = reader["ID"].ToString();
                                        name = reader["name"].ToString();
                                        setKB(reader["KB"].ToString());
                                        break;
                                    case "category":
                                        // For text elements the value comes from the node right
                                        // after the start tag, so the text must follow the tag
                                        // directly. Enum.Parse then needs an exact eTestCategory
                                        // name.
                                        reader.Read();
                                        category = (eTestCategory)Enum.Parse(typeof(eTestCategory), reader.Value);
                                        break;
                                    case "consolelink":
                                        reader.Read();
                                        // The text must be a valid Guid string, or the constructor
                                        // throws a FormatException.
                                        setConsoleLinkItemGuid(new Guid(reader.Value));
                                        break;
                                    case "explanation":
                                        reader.Read();
                                        testDetails = reader.Value;
                                        break;
                                    case "summarysql":
                                        reader.Read();
                                        SQlQuery = reader.Value;
                                        break;
                                    case "summary":
                                        reader.Read();
                                        summary = reader.Value;
                                        break;
                                    case "operator":
                                        Operator op = new Operator();
                                        operatorList.Add(op);
                                        // The alias, type and errorlevel attributes are read while
                                        // the reader is still on the element node. After Read
                                        // moves to the threshold text, those attributes are no
                                        // longer available.
                                        op.alias = reader["alias"].ToString();
                                        op.setOperatorType(reader["type"].ToString());
                                        op.errorlevel = (eAutoErrorLevel)Enum.Parse(typeof(eAutoErrorLevel), reader["errorlevel"].ToString());
                                        reader.Read();
                                        op.threshold = reader.Value;
                                        break;
                                    case "detailssql":
                                        reader.Read();
                                        detailsSQlQuery = reader.Value;
                                        break;
                                    default:
                                        break;
                                }
                    }
                    catch (Exception exception)
                    {
                        // Rethrows the original exception, so a malformed definition stops
                        // construction instead of yielding a partly built test.
                        throw;
                    }
                }
            }
		}

		internal override cAutoDiagnostic runTest()
		{
			try
			{
				openSQLConnection();
				command.CommandText = SQlQuery;
				reader = command.ExecuteReader();

				// Handle all result fieldsin the result
				while (reader.Read())
				{
					// The template is restored from summary on every row, so the final testResults
					// reflects the last row only, while errorLevel carries over between rows. For
					// example, "Total: %Total%" with a column Total of 42 becomes "Total: 42", and
					// the placeholder match is case-sensitive.
					testResults = summary;
					for (int i = 0; i < reader.FieldCount; i++)
					{
						testResults = testResults.Replace(string.Format("%{0}%", reader.GetName(i)), reader[i].ToString());
					}

					// handle the additional thresholds
					foreach (Operator testOp in operatorList)
					{
						// An operator is tried only when its level has a lower underlying value
						// than the current errorLevel, so a rule can only lower the level. Once
						// the level drops to a given value, rules at that value or higher are
						// skipped.
						if (errorLevel > testOp.errorlevel)
						{
							double val1 = 0.0;
							double val2 = 0.0;
							// A numeric comparison happens only when both the column named by
							// alias and the threshold parse as doubles; otherwise the pair is
							// compared as text. A missing alias column throws and ends the test as
							// an exception.
							bool isNumber = double.TryParse(reader[testOp.alias].ToString(), out val1) && double.TryParse(testOp.threshold, out val2);
							if (!isNumber) // not a number
							{
								if (testOp.type == eOperatorType.eEqual || testOp.type == eOperatorType.eNotEqual)
								{
									// The text comparison ignores case, so a value "Yes" matches a
									// threshold "yes" under eEqual.
									if (testOp.threshold.ToLower() == reader[testOp.alias].ToString().ToLower())
									{
										if (testOp.type == eOperatorType.eEqual)
											errorLevel = testOp.errorlevel;
									}
									else
									{
										if (testOp.type == eOperatorType.eNotEqual)
											errorLevel = testOp.errorlevel;
									}
								}
								else
									throw (new Exception(string.Format("Only equal and notequal comparisons are allowed for strings: {0}", testOp.type.ToString())));
							}
							else
							{
								// treat this as a number
								switch (testOp.type)
								{
									case eOperatorType.eGreaterThan:
										// For example, eGreaterThan with a value of 150 and a
										// threshold of 100 sets the operator's level.
										if (val1 > val2)
											errorLevel = testOp.errorlevel;
										break;
									case eOperatorType.eGreaterThanOrEqual:
										if (val1 >= val2)
											errorLevel = testOp.errorlevel;
										break;
									case eOperatorType.eLessThan:
										if (val1 < val2)
											errorLevel = testOp.errorlevel;
										break;
									case eOperatorType.eLessThanOrEqual:
										if (val1 <= val2)
											errorLevel = testOp.errorlevel;
										break;
									case eOperatorType.eEqual:
										if (val1 == val2)
											errorLevel = testOp.errorlevel;
										break;
									case eOperatorType.eNotEqual:
										if (val1 != val2)
											errorLevel = testOp.errorlevel;
										break;
									default:
										// Any operator type outside the six comparisons ends the
										// run as an exception naming the test's ID and name.
										throw (new Exception(string.Format("Operator not set in test: [{0}] \"{1}\"", ID, name)));
								}
							}
						}
					}
				}

			}
			catch (Exception testException)
			{
				errorLevel = eAutoErrorLevel.eTestException;
				testResults = string.Format("Unable to complete this test: \"{0}\" {1}", ToString(), testException.Message);
			}

			// The cleanup sits after the catch, so the connection is released whether the query
			// succeeded or threw.
			cleanUpSQLConnection();

			return this;
		}
    }
}
