/*
 * Edits and stores the SQL Server connection settings and builds the connection string that the
 * rest of the program uses. Each time the form becomes visible, it copies the saved settings and
 * the session password into the controls. OK writes them back to Properties.Settings.Default,
 * saves them, and clears checkedIfParent when the resulting connection string differs from the one
 * before. getFullConnectionString and isDatabaseSelected read only the stored settings and the
 * static password, so they change only after OK has run. The static fields are shared by every
 * instance of the form.
 */
using System;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace SMPDiag
{
	public class DatabaseSettings : Form
	{
		internal System.Windows.Forms.TextBox serverNameTextBox;
		internal System.Windows.Forms.TextBox databaseTextBox;
		internal System.Windows.Forms.CheckBox SQLAuthenticationCheckBox;
		internal System.Windows.Forms.TextBox userNameTextBox;
		internal System.Windows.Forms.TextBox passwordTextBox;
		internal System.Windows.Forms.CheckBox savePasswordCheckBox;
		internal System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Label serverNameLabel;
		private System.Windows.Forms.Label databaseLabel;
		private System.Windows.Forms.Label userNameLabel;
		private System.Windows.Forms.Label passwordLabel;

		// What the tests and the summary read of the chosen database; set by cAutoDiagnostic.openSQLConnection.
		internal static bool isParent = false;
		internal static bool checkedIfParent = false;
		internal static string SMPURL = string.Empty;
		internal static string SMPName = string.Empty;

		// The password is kept for this session even when it is not saved with the settings.
		private static string password = Properties.Settings.Default.password;

		internal static string database
		{
			get { return Properties.Settings.Default.database; }
		}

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
			this.serverNameLabel = new System.Windows.Forms.Label();
			this.serverNameTextBox = new System.Windows.Forms.TextBox();
			this.databaseLabel = new System.Windows.Forms.Label();
			this.databaseTextBox = new System.Windows.Forms.TextBox();
			this.SQLAuthenticationCheckBox = new System.Windows.Forms.CheckBox();
			this.userNameLabel = new System.Windows.Forms.Label();
			this.userNameTextBox = new System.Windows.Forms.TextBox();
			this.passwordLabel = new System.Windows.Forms.Label();
			this.passwordTextBox = new System.Windows.Forms.TextBox();
			this.savePasswordCheckBox = new System.Windows.Forms.CheckBox();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// serverNameLabel
			// 
			this.serverNameLabel.AutoSize = true;
			this.serverNameLabel.Location = new System.Drawing.Point(12, 15);
			this.serverNameLabel.Name = "serverNameLabel";
			this.serverNameLabel.Size = new System.Drawing.Size(72, 13);
			this.serverNameLabel.TabIndex = 0;
			this.serverNameLabel.Text = "Server Name:";
			// 
			// serverNameTextBox
			// 
			this.serverNameTextBox.Location = new System.Drawing.Point(110, 12);
			this.serverNameTextBox.Name = "serverNameTextBox";
			this.serverNameTextBox.Size = new System.Drawing.Size(200, 20);
			this.serverNameTextBox.TabIndex = 1;
			// 
			// databaseLabel
			// 
			this.databaseLabel.AutoSize = true;
			this.databaseLabel.Location = new System.Drawing.Point(12, 41);
			this.databaseLabel.Name = "databaseLabel";
			this.databaseLabel.Size = new System.Drawing.Size(56, 13);
			this.databaseLabel.TabIndex = 2;
			this.databaseLabel.Text = "Database:";
			// 
			// databaseTextBox
			// 
			this.databaseTextBox.Location = new System.Drawing.Point(110, 38);
			this.databaseTextBox.Name = "databaseTextBox";
			this.databaseTextBox.Size = new System.Drawing.Size(200, 20);
			this.databaseTextBox.TabIndex = 3;
			// 
			// SQLAuthenticationCheckBox
			// 
			this.SQLAuthenticationCheckBox.AutoSize = true;
			this.SQLAuthenticationCheckBox.Location = new System.Drawing.Point(110, 64);
			this.SQLAuthenticationCheckBox.Name = "SQLAuthenticationCheckBox";
			this.SQLAuthenticationCheckBox.Size = new System.Drawing.Size(117, 17);
			this.SQLAuthenticationCheckBox.TabIndex = 4;
			this.SQLAuthenticationCheckBox.Text = "SQL Authentication";
			this.SQLAuthenticationCheckBox.CheckedChanged += new System.EventHandler(this.SQLAuthenticationCheckBox_CheckedChanged);
			// 
			// userNameLabel
			// 
			this.userNameLabel.AutoSize = true;
			this.userNameLabel.Location = new System.Drawing.Point(12, 90);
			this.userNameLabel.Name = "userNameLabel";
			this.userNameLabel.Size = new System.Drawing.Size(63, 13);
			this.userNameLabel.TabIndex = 5;
			this.userNameLabel.Text = "User Name:";
			// 
			// userNameTextBox
			// 
			this.userNameTextBox.Location = new System.Drawing.Point(110, 87);
			this.userNameTextBox.Name = "userNameTextBox";
			this.userNameTextBox.Size = new System.Drawing.Size(200, 20);
			this.userNameTextBox.TabIndex = 6;
			// 
			// passwordLabel
			// 
			this.passwordLabel.AutoSize = true;
			this.passwordLabel.Location = new System.Drawing.Point(12, 116);
			this.passwordLabel.Name = "passwordLabel";
			this.passwordLabel.Size = new System.Drawing.Size(56, 13);
			this.passwordLabel.TabIndex = 7;
			this.passwordLabel.Text = "Password:";
			// 
			// passwordTextBox
			// 
			this.passwordTextBox.Location = new System.Drawing.Point(110, 113);
			this.passwordTextBox.Name = "passwordTextBox";
			this.passwordTextBox.PasswordChar = '*';
			this.passwordTextBox.Size = new System.Drawing.Size(200, 20);
			this.passwordTextBox.TabIndex = 8;
			// 
			// savePasswordCheckBox
			// 
			this.savePasswordCheckBox.AutoSize = true;
			this.savePasswordCheckBox.Location = new System.Drawing.Point(110, 139);
			this.savePasswordCheckBox.Name = "savePasswordCheckBox";
			this.savePasswordCheckBox.Size = new System.Drawing.Size(100, 17);
			this.savePasswordCheckBox.TabIndex = 9;
			this.savePasswordCheckBox.Text = "Save Password";
			// 
			// okButton
			// 
			this.okButton.Location = new System.Drawing.Point(154, 168);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 10;
			this.okButton.Text = "OK";
			this.okButton.UseVisualStyleBackColor = true;
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(235, 168);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 11;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.UseVisualStyleBackColor = true;
			// 
			// DatabaseSettings
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(324, 203);
			this.Controls.Add(this.serverNameLabel);
			this.Controls.Add(this.serverNameTextBox);
			this.Controls.Add(this.databaseLabel);
			this.Controls.Add(this.databaseTextBox);
			this.Controls.Add(this.SQLAuthenticationCheckBox);
			this.Controls.Add(this.userNameLabel);
			this.Controls.Add(this.userNameTextBox);
			this.Controls.Add(this.passwordLabel);
			this.Controls.Add(this.passwordTextBox);
			this.Controls.Add(this.savePasswordCheckBox);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "DatabaseSettings";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Database Settings";
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		public DatabaseSettings()
		{
			InitializeComponent();
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			// Reloading on every show discards edits left from an earlier showing that was
			// cancelled, since Cancel writes nothing back.
			if (Visible)
			{
				Properties.Settings settings = Properties.Settings.Default;
				serverNameTextBox.Text = settings.serverName;
				databaseTextBox.Text = settings.database;
				SQLAuthenticationCheckBox.Checked = settings.SQLAuthentication;
				userNameTextBox.Text = settings.userName;
				passwordTextBox.Text = password;
				savePasswordCheckBox.Checked = settings.savePassword;
				// Called directly because assigning Checked its current value raises no
				// CheckedChanged, which would leave the enabled states from the previous showing.
				SQLAuthenticationCheckBox_CheckedChanged(this, EventArgs.Empty);
			}
			base.OnVisibleChanged(e);
		}

		private void SQLAuthenticationCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			// Disabled boxes keep their text, so switching back to SQL authentication shows again
			// what was typed.
			userNameTextBox.Enabled = SQLAuthenticationCheckBox.Checked;
			passwordTextBox.Enabled = SQLAuthenticationCheckBox.Checked;
			savePasswordCheckBox.Enabled = SQLAuthenticationCheckBox.Checked;
		}

		private void okButton_Click(object sender, EventArgs e)
		{
			// Captured before the settings change. Because the password field is also updated
			// before the comparison below, a changed password alone also counts as a new
			// connection.
			string previousConnectionString = getFullConnectionString();
			Properties.Settings settings = Properties.Settings.Default;
			settings.serverName = serverNameTextBox.Text.Trim();
			settings.database = databaseTextBox.Text.Trim();
			settings.SQLAuthentication = SQLAuthenticationCheckBox.Checked;
			settings.userName = userNameTextBox.Text;
			settings.savePassword = savePasswordCheckBox.Checked;
			settings.password = savePasswordCheckBox.Checked ? passwordTextBox.Text : string.Empty;
			settings.Save();
			// Must come after the settings update and before the comparison, because
			// getFullConnectionString takes the password from this field, not from the settings.
			password = passwordTextBox.Text;

			//Another database has to be checked again for parent status, URL and name
			if (getFullConnectionString() != previousConnectionString)
			{
				checkedIfParent = false;
			}
			DialogResult = DialogResult.OK;
			Close();
		}

		internal static bool isDatabaseSelected()
		{
			// Only server and database are required, and a value that is blank after trimming,
			// such as two spaces, counts as missing; credentials are not checked.
			return Properties.Settings.Default.serverName.Trim() != string.Empty
				&& Properties.Settings.Default.database.Trim() != string.Empty;
		}

		internal static string getFullConnectionString()
		{
			Properties.Settings settings = Properties.Settings.Default;
			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
			builder.DataSource = settings.serverName;
			builder.InitialCatalog = settings.database;
			// Example: server DB1, database CMDB and SQL authentication off give "Data
			// Source=DB1;Initial Catalog=CMDB;Integrated Security=True".
			if (settings.SQLAuthentication)
			{
				builder.UserID = settings.userName;
				builder.Password = password;
			}
			else
			{
				builder.IntegratedSecurity = true;
			}
			return builder.ConnectionString;
		}
	}
}
