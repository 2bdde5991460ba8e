/*
 * Shows, for each computer whose name matches a pattern, every subnet it reports and how it is
 * tied to a site or site server. The user types a SQL LIKE pattern and clicks Get Results, which
 * calls refreshPage. refreshPage opens a new connection from DatabaseSettings, runs the fixed
 * query with the pattern as a parameter, and binds the resulting table to the read-only grid.
 * Nothing is queried on load, so the grid stays empty until the first click, and failures surface
 * only as a message box.
 */
using System;

namespace SMPDiag
{
    public class SiteAssignment : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Starts from every TCP/IP inventory row joined to its computer, so a computer with
        /// several subnets gives several rows. The derived table man unions four sources: direct
        /// computer-to-site associations, targets served by a site, targets served by a site server
        /// (names prefixed 'SiteServer: '), and sites linked through a subnet the computer reports.
        /// The LEFT JOIN keeps computers with no match, shown as '--' in both assignment columns,
        /// and DISTINCT drops repeated rows.
        /// </summary>
        private const string commandString = @"SELECT DISTINCT 
                   vc.Name 'Computer Name'
                  ,ip.Subnet
                  ,ISNULL (man.[(Site\Site Server) Name], '--') '(Site\Site Server) Name'
                  ,ISNULL (man.[Assignment Type], '--') 'Assignment Type'
            FROM Inv_AeX_AC_TCPIP ip
            JOIN vRM_Computer_Item vc ON vc.Guid = ip._ResourceGuid
            LEFT JOIN 
                  (
                        SELECT ra.ParentResourceGuid AS 'ComputerGuid', ra.ChildResourceGuid AS 'SiteGuid', sr.Name AS '(Site\Site Server) Name', 'Manually Assigned to Site' AS 'Assignment Type' 
                        FROM vRM_Computer_Item c 
                              JOIN ResourceAssociation ra
                                    ON ra.ParentResourceGuid = c.Guid
                                    AND ra.ResourceAssociationTypeGuid='5E8E3C61-A80C-4b0a-A228-DBF97607CEE4' --Computer To Site Manual Assignment
                              JOIN RM_ResourceSite sr ON sr.Guid=ra.ChildResourceGuid
                                    AND sr.Deleted = 0  
                        WHERE c.OwnerNSGuid = (SELECT * FROM vThisNS)  
                              UNION
                        SELECT rtmc.ResourceGuid, ir.ParentItemGuid, s.Name, 'Manually Assigned to Site' 
                        FROM ItemReference ir   
                              INNER JOIN RM_ResourceSite s ON s.Guid=ir.ChildItemGuid 
                                    AND s.Deleted = 0
                              JOIN ResourceTargetMembershipCache rtmc ON rtmc.ResourceTargetGuid = ir.ParentItemGuid 
                        WHERE ir.Hint='targetservedbysite'
                              UNION
                        SELECT rtmc.ResourceGuid AS 'ComputerGuid', ir.ParentItemGuid AS 'SiteServerGuid', 'SiteServer: ' + s.Name , 'Manually Assigned to Site Server'    
                        FROM ItemReference ir   
                              JOIN ResourceTargetMembershipCache rtmc ON rtmc.ResourceTargetGuid = ir.ParentItemGuid
                              join vRM_Computer_Item vc ON vc.Guid = rtmc.ResourceGuid
                              JOIN vRM_Computer_Item s ON s.Guid = ir.ChildItemGuid
                        WHERE vc.OwnerNSGuid = (SELECT * FROM vThisNS) 
                        AND ir.Hint='targetservedbysiteserver' 
                              UNION
                        SELECT ip._ResourceGuid, ra.ParentResourceGuid, site.Name, 'Automatic Site Assignement'
                        FROM ResourceAssociation ra 
                              JOIN RM_ResourceSite site ON site.Guid = ra.ParentResourceGuid 
                              JOIN RM_ResourceSubnet sub ON sub.Guid = ra.ChildResourceGuid
                              LEFT JOIN Inv_Subnet isub ON isub._ResourceGuid = sub.Guid
                              JOIN Inv_AeX_AC_TCPIP ip ON ip.Subnet = isub.Subnet
                        WHERE ra.ResourceAssociationTypeGuid = 'F71ABA8C-8823-44c8-A750-F03DE84DC5F6'--Site To Subnet Association
                  ) man ON man.ComputerGuid = vc.Guid
            WHERE vc.Name LIKE @ComputerName
            ORDER BY vc.Name, ip.Subnet";

        /// <summary>
        /// Designer-created controls; components is never assigned in InitializeComponent, so it
        /// stays null and Dispose skips it.
        /// </summary>
        private System.Windows.Forms.Label computerNameLabel;
        private System.Windows.Forms.TextBox computerNametextBox;
        private System.Windows.Forms.Button getResultsButton;
        private System.Windows.Forms.DataGridView resultsDataGridView;
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            
            // The base call runs whether or not components exists, so the control and its child
            // controls are still released.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.computerNameLabel = new System.Windows.Forms.Label();
            this.computerNametextBox = new System.Windows.Forms.TextBox();
            this.getResultsButton = new System.Windows.Forms.Button();
            this.resultsDataGridView = new System.Windows.Forms.DataGridView();
            ((System.ComponentModel.ISupportInitialize)(this.resultsDataGridView)).BeginInit();
            this.SuspendLayout();
            // 
            // computerNameLabel
            // 
            this.computerNameLabel.AutoSize = true;
            this.computerNameLabel.Location = new System.Drawing.Point(3, 9);
            this.computerNameLabel.Name = "computerNameLabel";
            this.computerNameLabel.Size = new System.Drawing.Size(86, 13);
            this.computerNameLabel.TabIndex = 0;
            this.computerNameLabel.Text = "Computer Name:";
            // 
            // computerNametextBox
            // 
            this.computerNametextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.computerNametextBox.Location = new System.Drawing.Point(95, 6);
            this.computerNametextBox.Name = "computerNametextBox";
            this.computerNametextBox.Size = new System.Drawing.Size(287, 20);
            this.computerNametextBox.TabIndex = 1;
            this.computerNametextBox.Text = "%";
            // 
            // getResultsButton
            // 
            this.getResultsButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.getResultsButton.Location = new System.Drawing.Point(388, 4);
            this.getResultsButton.Name = "getResultsButton";
            this.getResultsButton.Size = new System.Drawing.Size(75, 23);
            this.getResultsButton.TabIndex = 2;
            this.getResultsButton.Text = "Get Results";
            this.getResultsButton.UseVisualStyleBackColor = true;
            this.getResultsButton.Click += new System.EventHandler(this.getResultsButton_Click);
            // 
            // resultsDataGridView
            // 
            this.resultsDataGridView.AllowUserToAddRows = false;
            this.resultsDataGridView.AllowUserToDeleteRows = false;
            this.resultsDataGridView.AllowUserToOrderColumns = true;
            this.resultsDataGridView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.resultsDataGridView.Location = new System.Drawing.Point(6, 33);
            this.resultsDataGridView.Name = "resultsDataGridView";
            this.resultsDataGridView.ReadOnly = true;
            this.resultsDataGridView.Size = new System.Drawing.Size(465, 260);
            this.resultsDataGridView.TabIndex = 3;
            // 
            // SiteAssignment
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.Controls.Add(this.resultsDataGridView);
            this.Controls.Add(this.getResultsButton);
            this.Controls.Add(this.computerNametextBox);
            this.Controls.Add(this.computerNameLabel);
            this.Name = "SiteAssignment";
            this.Size = new System.Drawing.Size(474, 296);
            this.Load += new System.EventHandler(this.SiteAssignment_Load);
            ((System.ComponentModel.ISupportInitialize)(this.resultsDataGridView)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
        /// <summary>
        /// InitializeComponent must run first: it creates the controls and wires the Click and Load
        /// handlers that refreshPage depends on.
        /// </summary>
        public SiteAssignment()
        {
            InitializeComponent();
        }

        private void getResultsButton_Click(object sender, EventArgs e)
        {
            refreshPage();
        }

        /// <summary>
        /// Builds a new DataTable on every call and replaces the grid's DataSource with its
        /// DefaultView. A failed call never reaches that assignment, so the previous results stay
        /// shown.
        /// </summary>
        private void refreshPage()
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            System.Data.SqlClient.SqlConnection myConnection = null;
            string myConnectionString = DatabaseSettings.getFullConnectionString();

            try
            {
                myConnection = new System.Data.SqlClient.SqlConnection(myConnectionString);
                myConnection.Open();

                System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(commandString, myConnection);

                command.CommandText = commandString;

                // The text box value is the LIKE pattern as typed: the default '%' matches every
                // computer, 'WS%' only names starting with WS, and text without wildcards needs an
                // exact name match.
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ComputerName", this.computerNametextBox.Text));
                System.Data.DataTable myDataTable = new System.Data.DataTable();

                using (System.Data.SqlClient.SqlDataAdapter dataAdapter = new System.Data.SqlClient.SqlDataAdapter())
                {
                    dataAdapter.SelectCommand = command;
                    // Because myConnection is already open, Fill uses it and leaves it open for
                    // the close below.
                    dataAdapter.Fill(myDataTable);
                }
                this.resultsDataGridView.DataSource = myDataTable.DefaultView;
            }
            catch (Exception ex)
            {
                // Any failure, from opening the connection to filling the table, is reported by
                // its message alone, and the method continues to the cleanup below.
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }

            // Sits after the catch so the connection is closed on both the success and the failure
            // path; myConnection is null only if the SqlConnection constructor itself threw.
            if (myConnection != null && myConnection.State != System.Data.ConnectionState.Closed)
                myConnection.Close();
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        private void SiteAssignment_Load(object sender, EventArgs e)
        {

        }
    }
}
