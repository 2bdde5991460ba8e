using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SMPDiag.Tests
{
    // A run of the main window over stand-in data, driven by its own handlers as the Run picture box drives it.
    public class RunTests
    {
        /// <summary>
        /// The two VM rows feed the details grid and the count of 2 feeds the VM summary; max
        /// degree of parallelism at 1 gives Action; the count of 4 is read only when the patch
        /// check runs.
        /// </summary>
        const string Data = @"# rows for a run of the main window
when SELECT DISTINCT vm.Guid, vm.Name 'Computer Name'
Guid	Computer Name	Domain
6A1E4C2B-0D5F-4B44-9E37-2B1C1D5E7F01	WKS-0101	CORP
0B3D7E21-7C55-4E7B-8B0A-4F6A9A3C2D02	WKS-0102	CORP

when FROM vRM_Virtual_Machine vm JOIN vRM_Computer c
Count
2

when where name = 'max degree of parallelism'
config_value	run_value
1	1

when aca.[Agent Name] = 'Software Update Plug-in'
Count
4
";

        /// <summary>
        /// Single fails the test if testList holds no check of that type or more than one.
        /// </summary>
        static cAutoDiagnostic Check<T>(SwatToolsForm form)
        {
            return Helpers.Get<List<cAutoDiagnostic>>(form, "testList").Single(test => test is T);
        }

        static SwatToolsForm Run()
        {
            SwatToolsForm form = Helpers.OpenMainWindow();
            // The assertions that follow read results right after this call, so they expect the
            // run to be over when the handler returns.
            Helpers.Call(form, "runPictureBox_Click", form, EventArgs.Empty);
            return form;
        }

        static bool Ticked(cAutoDiagnostic test)
        {
            // The categories taken as ticked in a fresh window; the patch check's category is not
            // among them.
            return test.getCategory() == eTestCategory.SMP || test.getCategory() == eTestCategory.SQL || test.getCategory() == eTestCategory.TASK;
        }

        static bool Listed(SwatToolsForm form, cAutoDiagnostic test)
        {
            return Helpers.Get<FlowLayoutPanel>(form, "summaryFlowLayoutPanel").Controls.Contains(test.testPanel);
        }

        // The summary line as it should count the checks of the ticked categories (SMP, SQL and Task).
        static string Summary(SwatToolsForm form)
        {
            // Could not test counts every level above Information, such as eTestException, and the
            // total counts every ticked check; n0 groups thousands in the same way as the label.
            List<eAutoErrorLevel> levels = Helpers.Get<List<cAutoDiagnostic>>(form, "testList").Where(Ticked).Select(test => test.getErrorLevel()).ToList();
            return string.Format("Action: {0:n0}    Verify: {1:n0}    Information: {2:n0}    Could not test: {3:n0}    Total tests run: {4:n0}",
                levels.Count(level => level == eAutoErrorLevel.Action), levels.Count(level => level == eAutoErrorLevel.Verify),
                levels.Count(level => level == eAutoErrorLevel.Information), levels.Count(level => level > eAutoErrorLevel.Information), levels.Count);
        }

        [Fact]
        public void RunListsTheResultsFiltersSearchesExportsAndShowsDetails()
        {
            SqlServerStandIn.TdsServer server = Helpers.StartStandIn(Data);
            SwatToolsForm form = Run();
            cAutoDiagnostic vm = Check<cTestVMAsRealComputer>(form);
            cAutoDiagnostic parallelism = Check<cTestParallelismMaxDegree>(form);
            cAutoDiagnostic blacklist = Check<cTestAgentBlacklist>(form);
            Assert.Equal("Virtual machines recorded as physical computers: 2", vm.getTestResults());
            Assert.Equal(eAutoErrorLevel.Action, parallelism.getErrorLevel());
            Assert.Equal(Summary(form), Helpers.Get<Label>(form, "summaryLabel").Text);

            // the Result Level box: Verify (the default) lists Action and Verify, Action only Action, Information all
            Assert.True(Listed(form, vm) && Listed(form, parallelism) && !Listed(form, blacklist));
            // Index 0 is Action and index 2 is Information, as the assertions below show.
            ComboBox level = Helpers.Get<ComboBox>(form, "errorLevelComboBox");
            level.SelectedIndex = 0;
            Assert.True(!Listed(form, vm) && Listed(form, parallelism));
            level.SelectedIndex = 2;
            Assert.True(Listed(form, vm) && Listed(form, parallelism) && Listed(form, blacklist));

            Helpers.Get<TextBox>(form, "searchTextBox").Text = "recorded as physical";
            // Typing in the search box highlights matches at once: the VM result contains the text
            // and turns yellow, while the parallelism result stays transparent.
            Assert.Equal(Color.Yellow, vm.LastLabelUsed.BackColor);
            Assert.Equal(Color.Transparent, parallelism.LastLabelUsed.BackColor);

            // exportResults holds one CRLF-ended line per check run, as many as testNumber, each
            // with six tab-separated fields. The VM line starts with its ID, and its fields 2, 4
            // and 5 hold 1, the type's full name and the result text.
            string[] export = Helpers.Get<string>(form, "exportResults").Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(Helpers.Get<int>(form, "testNumber"), export.Length);
            Assert.All(export, line => Assert.Equal(6, line.Split('\t').Length));
            string[] vmLine = export.Single(line => line.StartsWith(vm.getID() + "\t")).Split('\t');
            Assert.Equal(new[] { "1", "SMPDiag.cTestVMAsRealComputer", vm.getTestResults() }, new[] { vmLine[2], vmLine[4], vmLine[5] });

            // a click on a result opens its details, with the rows of its details SQL
            SQLBehind details = Helpers.ShownModally<SQLBehind>(() => Helpers.Call(form, "resultsLabel_Click", vm.LastLabelUsed, EventArgs.Empty));
            // The details window shows the check's details SQL and, in column 1, the Computer Name
            // values of the two rows in Data.
            Assert.Equal(vm.getSQLDetails(), details.detailsSQLTextBox.Text);
            Assert.Equal(new[] { "WKS-0101", "WKS-0102" }, details.resultsDataGridView.Rows.Cast<DataGridViewRow>().Select(row => row.Cells[1].Value));
            Helpers.CloseMainWindow(form);
            server.Stop();
        }

        [Fact]
        public void CategoryTickedAfterARunRunsAtTheNextResultLevelChange()
        {
            SqlServerStandIn.TdsServer server = Helpers.StartStandIn(Data);
            SwatToolsForm form = Run();
            cAutoDiagnostic patch = Check<cTestPatchAgentsOutOfVersion>(form);
            // Its category is not ticked, so the run leaves it with this placeholder text.
            Assert.Equal("No results displayed.", patch.getTestResults());

            Helpers.Get<CheckBox>(form, "patchCheckBox").Checked = true;
            // Ticking the box alone runs nothing; the result level change runs the newly ticked
            // check, which reads the count of 4.
            Helpers.Get<ComboBox>(form, "errorLevelComboBox").SelectedIndex = 2;
            Assert.Equal("Out of date Software Update plug-ins: 4", patch.getTestResults());
            Assert.True(Listed(form, patch));
            Helpers.CloseMainWindow(form);
            server.Stop();
        }

        [Fact]
        public void ErrorAnswerIsCountedUnderCouldNotTest()
        {
            // The parallelism query and the VM details query both fail, while the VM summary still
            // returns 2. One result therefore lands under Could not test, and the VM result can
            // still be clicked.
            SqlServerStandIn.TdsServer server = Helpers.StartStandIn("when where name = 'max degree of parallelism'\nerror Invalid object name 'sys.configurations'.\n\n" +
                "when SELECT DISTINCT vm.Guid\nerror Invalid object name 'vRM_Virtual_Machine'.\n\nwhen FROM vRM_Virtual_Machine vm\nCount\n2\n");
            SwatToolsForm form = Run();
            cAutoDiagnostic parallelism = Check<cTestParallelismMaxDegree>(form);
            Assert.Equal(eAutoErrorLevel.eTestException, parallelism.getErrorLevel());
            Assert.StartsWith("Unable to complete this test", parallelism.getTestResults());
            Assert.Contains("Invalid object name 'sys.configurations'.", parallelism.getTestResults());
            Assert.Equal(Summary(form), Helpers.Get<Label>(form, "summaryLabel").Text);

            // details whose query fails say so before they open
            cAutoDiagnostic vm = Check<cTestVMAsRealComputer>(form);
            // The inner call closes the first new form, the error message, and the outer one then
            // waits for the details window that opens after it.
            Helpers.ShownModally<SQLBehind>(() => Helpers.ShownModally<Form>(() => Helpers.Call(form, "resultsLabel_Click", vm.LastLabelUsed, EventArgs.Empty)));
            Helpers.CloseMainWindow(form);
            server.Stop();
        }

        [Fact]
        public void WrongServerLetsEveryCheckReportItCouldNotCompleteAndTheRunEnds()
        {
            Helpers.SaveSettings("127.0.0.1,1", "Symantec_CMDB", true); // nothing listens on port 1
            SwatToolsForm form = Run();

            // The window is enabled again once the run has ended, even though every SQL check
            // failed to connect.
            Assert.True(form.Enabled);
            Assert.Equal(Summary(form), Helpers.Get<Label>(form, "summaryLabel").Text);
            // The check types come from the first item of each case in CheckTests.Cases; only
            // those in ticked categories run and must report the failure.
            IEnumerable<Type> sqlChecks = CheckTests.Cases.Select(c => (Type)c[0]);
            foreach (cAutoDiagnostic test in Helpers.Get<List<cAutoDiagnostic>>(form, "testList").Where(test => sqlChecks.Contains(test.GetType()) && Ticked(test)))
            {
                Assert.StartsWith("Unable to complete this test", test.getTestResults());
            }
            Helpers.CloseMainWindow(form);
        }
    }
}
