using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SMPDiag.Tests
{
    public class SiteAssignmentTests
    {
        [Fact]
        public void GetResultsFillsTheGridWithTheComputersOfTheName()
        {
            SqlServerStandIn.TdsServer server = Helpers.StartStandIn(@"when WHERE vc.Name LIKE @ComputerName
Computer Name	Subnet	(Site\Site Server) Name	Assignment Type
WKS-0101	10.1.0.0	London	Automatic Site Assignement
WKS-0102	10.2.0.0	--	--
");
            Form host = new Form();
            SiteAssignment control = new SiteAssignment();
            host.Controls.Add(control);
            host.Show();
            Helpers.Get<TextBox>(control, "computerNametextBox").Text = "WKS%";
            Helpers.Get<Button>(control, "getResultsButton").PerformClick();

            DataGridView grid = Helpers.Get<DataGridView>(control, "resultsDataGridView");
            Assert.Equal(new[] { "WKS-0101", "WKS-0102" }, grid.Rows.Cast<DataGridViewRow>().Select(row => row.Cells[0].Value));
            // Columns keep the names the query returns, backslash included.
            Assert.Equal("London", grid.Rows[0].Cells["(Site\\Site Server) Name"].Value);

            // a query that fails says so
            SqlServerStandIn.TdsServer failing = Helpers.StartStandIn("when WHERE vc.Name LIKE @ComputerName\nerror Invalid object name 'Inv_AeX_AC_TCPIP'.\n");
            // StartStandIn above saved settings for the failing server, so this click reaches it
            // while the first server is still running.
            Helpers.ShownModally<Form>(() => Helpers.Get<Button>(control, "getResultsButton").PerformClick());
            host.Dispose();
            failing.Stop();
            server.Stop();
        }
    }
}
