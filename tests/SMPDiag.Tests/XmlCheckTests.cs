using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SMPDiag.Tests
{
    // Checks written as XML documents in the Tests folder beside SMPDiag.exe.
    public class XmlCheckTests
    {
        /// <summary>
        /// The name serves as both ID and name, and the operator's type arrives already escaped, as
        /// &amp;gt; or &amp;lt;, so the XML stays well formed.
        /// </summary>
        static string Check(string name, string sql, string summary, string operatorXml)
        {
            return string.Format(@"<test ID=""{0}"" name=""{0}"" KB=""TECH000001"">
  <category>SMP</category>
  <explanation>An XML check.</explanation>
  <summarysql>{1}</summarysql>
  <summary>{2}</summary>
  <operators>{3}</operators>
  <detailssql>select Name from vRM_Computer_Item</detailssql>
</test>", name, sql, summary, operatorXml);
        }

        [Fact]
        public void XmlChecksInTheTestsFolderAreCreatedAndSetTheirLevelByTheirOperators()
        {
            string folder = Path.Combine(Path.GetDirectoryName(typeof(SwatToolsForm).Assembly.Location), "Tests");
            Directory.CreateDirectory(folder);
            // 250 tested against > 100 gives Action, and %Waiting% in the summary becomes 250.
            File.WriteAllText(Path.Combine(folder, "1.xml"), Check("Waiting", "select Waiting from EventQueueEntry", "Events waiting: %Waiting%", @"<operator alias=""Waiting"" type=""&gt;"" errorlevel=""Action"">100</operator>"));
            File.WriteAllText(Path.Combine(folder, "2.xml"), Check("Purging", "select Status from PurgingMaintenance", "Purging is %Status%", @"<operator alias=""Status"" type=""="" errorlevel=""Verify"">Disabled</operator>"));
            File.WriteAllText(Path.Combine(folder, "3.xml"), Check("Version", "select Version from vProduct", "Version %Version%", @"<operator alias=""Version"" type=""&lt;"" errorlevel=""Verify"">7.1</operator>"));
            SqlServerStandIn.TdsServer server = Helpers.StartStandIn(@"when from EventQueueEntry
Waiting
250

when from PurgingMaintenance
Status
disabled

when from vProduct
Version
7.5 SP1
");
            SwatToolsForm form = new SwatToolsForm();
            Helpers.Call(form, "createTests");
            List<cAutoDiagnostic> tests = Helpers.Get<List<cAutoDiagnostic>>(form, "testList");
            // The checks are already in testList, so the files can be removed before the runs.
            Directory.Delete(folder, true);

            // The three XML checks come last in testList; sorted by SQL length they are Version
            // (28 characters), Waiting (35) and Status (37), which gives the indexes used below.
            List<cAutoDiagnostic> xml = tests.Skip(tests.Count - 3).OrderBy(test => test.GetSQL().Length).ToList();
            Assert.All(xml, test => Assert.IsType<cXMLTest>(test.runTest()));
            Assert.Equal("Events waiting: 250", xml[1].getTestResults());
            Assert.Equal(eAutoErrorLevel.Action, xml[1].getErrorLevel());
            Assert.Equal("select Name from vRM_Computer_Item", xml[1].getSQLDetails());
            Assert.Equal("Purging is disabled", xml[2].getTestResults());
            Assert.Equal(eAutoErrorLevel.Verify, xml[2].getErrorLevel());
            Assert.Equal(eAutoErrorLevel.eTestException, xml[0].getErrorLevel());
            Assert.StartsWith("Unable to complete this test", xml[0].getTestResults());
            form.Dispose();
            server.Stop();
        }
    }
}
