/*
 * Shows one diagnostic check in a dialog: its verdict, optional KB and console links, its detail
 * text, its summary and details SQL, and a grid filled by running the details SQL against the
 * configured database. The form is built empty; the caller passes the check to SetTest, which
 * fills every control and runs the details query once. The link handlers and the results query all
 * read the check stored by SetTest.
 */
using System;
using System.Windows.Forms;

namespace SMPDiag
{
	public class SQLBehind : Form
	{
		private System.Windows.Forms.Label testLabel;
		private System.Windows.Forms.LinkLabel KBLinkLabel;
		private System.Windows.Forms.LinkLabel consoleLinkLabel;
		private System.Windows.Forms.TabControl detailsTabControl;
		private System.Windows.Forms.TabPage detailsTabPage;
		private System.Windows.Forms.TabPage SQLTabPage;
		private System.Windows.Forms.TabPage detailsSQLTabPage;
		private System.Windows.Forms.TabPage resultsTabPage;
		internal System.Windows.Forms.TextBox detailsTextBox;
		internal System.Windows.Forms.TextBox SQLTextBox;
		internal System.Windows.Forms.TextBox detailsSQLTextBox;
		internal System.Windows.Forms.DataGridView resultsDataGridView;
		private System.Windows.Forms.Button okButton;

		/// <summary>
		/// Stays null until SetTest runs, and getConsoleLink, refreshResults and both link handlers
		/// dereference it, so SetTest must come before the form is shown.
		/// </summary>
		private cAutoDiagnostic test = null;

		/// <summary>
		/// Disposes the designer's component container, when there is one, before the base form
		/// releases its controls.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.testLabel = new System.Windows.Forms.Label();
			this.KBLinkLabel = new System.Windows.Forms.LinkLabel();
			this.consoleLinkLabel = new System.Windows.Forms.LinkLabel();
			this.detailsTabControl = new System.Windows.Forms.TabControl();
			this.detailsTabPage = new System.Windows.Forms.TabPage();
			this.detailsTextBox = new System.Windows.Forms.TextBox();
			this.SQLTabPage = new System.Windows.Forms.TabPage();
			this.SQLTextBox = new System.Windows.Forms.TextBox();
			this.detailsSQLTabPage = new System.Windows.Forms.TabPage();
			this.detailsSQLTextBox = new System.Windows.Forms.TextBox();
			this.resultsTabPage = new System.Windows.Forms.TabPage();
			this.resultsDataGridView = new System.Windows.Forms.DataGridView();
			this.okButton = new System.Windows.Forms.Button();
			this.detailsTabControl.SuspendLayout();
			this.detailsTabPage.SuspendLayout();
			this.SQLTabPage.SuspendLayout();
			this.detailsSQLTabPage.SuspendLayout();
			this.resultsTabPage.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.resultsDataGridView)).BeginInit();
			this.SuspendLayout();
			// 
			// testLabel
			// 
			this.testLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.testLabel.Location = new System.Drawing.Point(12, 9);
			this.testLabel.Name = "testLabel";
			this.testLabel.Size = new System.Drawing.Size(600, 40);
			this.testLabel.TabIndex = 0;
			// 
			// KBLinkLabel
			// 
			this.KBLinkLabel.AutoSize = true;
			this.KBLinkLabel.Location = new System.Drawing.Point(12, 52);
			this.KBLinkLabel.Name = "KBLinkLabel";
			this.KBLinkLabel.Size = new System.Drawing.Size(22, 13);
			this.KBLinkLabel.TabIndex = 1;
			this.KBLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.KBLinkLabel_LinkClicked);
			// 
			// consoleLinkLabel
			// 
			this.consoleLinkLabel.AutoSize = true;
			this.consoleLinkLabel.Location = new System.Drawing.Point(150, 52);
			this.consoleLinkLabel.Name = "consoleLinkLabel";
			this.consoleLinkLabel.Size = new System.Drawing.Size(91, 13);
			this.consoleLinkLabel.TabIndex = 2;
			this.consoleLinkLabel.Text = "Open in console";
			this.consoleLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.consoleLinkLabel_LinkClicked);
			// 
			// detailsTabControl
			// 
			this.detailsTabControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.detailsTabControl.Controls.Add(this.detailsTabPage);
			this.detailsTabControl.Controls.Add(this.SQLTabPage);
			this.detailsTabControl.Controls.Add(this.detailsSQLTabPage);
			this.detailsTabControl.Controls.Add(this.resultsTabPage);
			this.detailsTabControl.Location = new System.Drawing.Point(12, 72);
			this.detailsTabControl.Name = "detailsTabControl";
			this.detailsTabControl.SelectedIndex = 0;
			this.detailsTabControl.Size = new System.Drawing.Size(600, 330);
			this.detailsTabControl.TabIndex = 3;
			// 
			// detailsTabPage
			// 
			this.detailsTabPage.Controls.Add(this.detailsTextBox);
			this.detailsTabPage.Name = "detailsTabPage";
			this.detailsTabPage.Padding = new System.Windows.Forms.Padding(3);
			this.detailsTabPage.TabIndex = 0;
			this.detailsTabPage.Text = "Details";
			// 
			// detailsTextBox
			// 
			this.detailsTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.detailsTextBox.Multiline = true;
			this.detailsTextBox.Name = "detailsTextBox";
			this.detailsTextBox.ReadOnly = true;
			this.detailsTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.detailsTextBox.TabIndex = 0;
			// 
			// SQLTabPage
			// 
			this.SQLTabPage.Controls.Add(this.SQLTextBox);
			this.SQLTabPage.Name = "SQLTabPage";
			this.SQLTabPage.Padding = new System.Windows.Forms.Padding(3);
			this.SQLTabPage.TabIndex = 1;
			this.SQLTabPage.Text = "Summary SQL";
			// 
			// SQLTextBox
			// 
			this.SQLTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.SQLTextBox.Multiline = true;
			this.SQLTextBox.Name = "SQLTextBox";
			this.SQLTextBox.ReadOnly = true;
			this.SQLTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.SQLTextBox.TabIndex = 0;
			// 
			// detailsSQLTabPage
			// 
			this.detailsSQLTabPage.Controls.Add(this.detailsSQLTextBox);
			this.detailsSQLTabPage.Name = "detailsSQLTabPage";
			this.detailsSQLTabPage.Padding = new System.Windows.Forms.Padding(3);
			this.detailsSQLTabPage.TabIndex = 2;
			this.detailsSQLTabPage.Text = "Details SQL";
			// 
			// detailsSQLTextBox
			// 
			this.detailsSQLTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.detailsSQLTextBox.Multiline = true;
			this.detailsSQLTextBox.Name = "detailsSQLTextBox";
			this.detailsSQLTextBox.ReadOnly = true;
			this.detailsSQLTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.detailsSQLTextBox.TabIndex = 0;
			// 
			// resultsTabPage
			// 
			this.resultsTabPage.Controls.Add(this.resultsDataGridView);
			this.resultsTabPage.Name = "resultsTabPage";
			this.resultsTabPage.Padding = new System.Windows.Forms.Padding(3);
			this.resultsTabPage.TabIndex = 3;
			this.resultsTabPage.Text = "Details Results";
			// 
			// resultsDataGridView
			// 
			this.resultsDataGridView.AllowUserToAddRows = false;
			this.resultsDataGridView.AllowUserToDeleteRows = false;
			this.resultsDataGridView.AllowUserToOrderColumns = true;
			this.resultsDataGridView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.resultsDataGridView.Name = "resultsDataGridView";
			this.resultsDataGridView.ReadOnly = true;
			this.resultsDataGridView.TabIndex = 0;
			// 
			// okButton
			// 
			this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(537, 408);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 4;
			this.okButton.Text = "OK";
			this.okButton.UseVisualStyleBackColor = true;
			// 
			// SQLBehind
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.okButton;
			this.ClientSize = new System.Drawing.Size(624, 441);
			this.Controls.Add(this.testLabel);
			this.Controls.Add(this.KBLinkLabel);
			this.Controls.Add(this.consoleLinkLabel);
			this.Controls.Add(this.detailsTabControl);
			this.Controls.Add(this.okButton);
			this.MinimizeBox = false;
			this.Name = "SQLBehind";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Test Details";
			this.detailsTabControl.ResumeLayout(false);
			this.detailsTabPage.ResumeLayout(false);
			this.detailsTabPage.PerformLayout();
			this.SQLTabPage.ResumeLayout(false);
			this.SQLTabPage.PerformLayout();
			this.detailsSQLTabPage.ResumeLayout(false);
			this.detailsSQLTabPage.PerformLayout();
			this.resultsTabPage.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.resultsDataGridView)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		public SQLBehind()
		{
			// Creates and lays out all controls with no check data; SetTest supplies the text and
			// rows.
			InitializeComponent();
		}

		internal void SetTest(cAutoDiagnostic test)
		{
			this.test = test;
			this.Text = string.Format("Test Details: {0}", test.getID());
			// The label reads, for example, "[ID]  name" on its first line and the check's result
			// text on the second.
			testLabel.Text = string.Format("[{0}]  {1}\r\n{2}", test.getID(), test.ToString(), test.getTestResults());
			KBLinkLabel.Text = test.getKB().ToUpper();
			// The KB link is shown only when the check has a KB id; its text is that id
			// upper-cased.
			KBLinkLabel.Visible = test.getKB() != string.Empty;
			// Uses the same URL rule that the console link handler opens, so the link is shown
			// exactly when a URL can be built.
			consoleLinkLabel.Visible = getConsoleLink() != string.Empty;
			detailsTextBox.Text = test.getTestDetails();
			// Any additional information follows the details after one blank line.
			if (test.getAdditionalTestInfo() != string.Empty)
			{
				detailsTextBox.Text += "\r\n\r\n" + test.getAdditionalTestInfo();
			}
			SQLTextBox.Text = test.GetSQL();
			detailsSQLTextBox.Text = test.getSQLDetails();
			// Runs the details SQL immediately, so SetTest blocks the UI thread until that query
			// finishes or fails.
			refreshResults();
		}

		/// <summary>
		/// A console item GUID takes precedence over a non-GUID path; both are appended to the
		/// configured SMP URL, for example SMPURL + "Default.aspx?ItemGuid=" + guid. With neither,
		/// the result is empty and the link stays hidden.
		/// </summary>
		private string getConsoleLink()
		{
			if (test.getConsoleLinkItemGuid() != Guid.Empty)
			{
				return string.Format("{0}Default.aspx?ItemGuid={1}", DatabaseSettings.SMPURL, test.getConsoleLinkItemGuid());
			}
			if (test.getConsoleLinkNonGuid() != string.Empty)
			{
				return DatabaseSettings.SMPURL + test.getConsoleLinkNonGuid();
			}
			return string.Empty;
		}

		private void refreshResults()
		{
			// Clears the grid first, so rows from an earlier check never remain when there is no
			// details SQL or the query fails.
			resultsDataGridView.DataSource = null;
			if (test.getSQLDetails() == string.Empty)
			{
				return;
			}
			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
			System.Data.SqlClient.SqlConnection myConnection = null;

			try
			{
				myConnection = new System.Data.SqlClient.SqlConnection(DatabaseSettings.getFullConnectionString());
				myConnection.Open();

				System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(test.getSQLDetails(), myConnection);
				// Binds @DBName and @IsParent for every details query, whether or not its SQL
				// references them.
				command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@DBName", DatabaseSettings.database));
				command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@IsParent", DatabaseSettings.isParent));
				System.Data.DataTable myDataTable = new System.Data.DataTable();

				using (System.Data.SqlClient.SqlDataAdapter adapter = new System.Data.SqlClient.SqlDataAdapter())
				{
					adapter.SelectCommand = command;
					adapter.Fill(myDataTable);
				}
				resultsDataGridView.DataSource = myDataTable.DefaultView;
			}
			catch (Exception ex)
			{
				// Any failure from connecting, binding or filling is reported in a message box,
				// and the grid stays empty.
				MessageBox.Show(ex.Message);
			}

			// Reached after both success and a caught failure, so the connection is closed and the
			// wait cursor reset either way.
			if (myConnection != null && myConnection.State != System.Data.ConnectionState.Closed)
				myConnection.Close();
			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
		}

		/// <summary>
		/// Opens a support page for the check's KB id through the shell's URL handler; any failure
		/// to start it is ignored.
		/// </summary>
		private void KBLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			try
			{
				System.Diagnostics.Process.Start(string.Format("http://www.symantec.com/business/support/index?page=content&id={0}", test.getKB()));
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Opens the same console URL that decided the link's visibility; any failure to start it
		/// is ignored.
		/// </summary>
		private void consoleLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			try
			{
				System.Diagnostics.Process.Start(getConsoleLink());
			}
			catch (Exception)
			{
			}
		}
	}
}
