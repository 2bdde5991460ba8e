/*
 * Builds a list of diagnostic test objects, runs them against the selected database and shows each
 * result as a row in a scrolling panel, with running totals in a status label. runSummary is the
 * entry point. It asks for database settings when none are chosen and throws away cached tests
 * when the connection string changes. It then calls runTests, which walks the categories in enum
 * order, runs tests whose category box is checked and hands each one to AddedTestResultsToSummary.
 * That method files the test into a per-level list, appends a tab-separated export line and adds a
 * visible row only when the result-level combo allows it. State shared between calls includes
 * testList (rebuilt by createTests when empty), the per-level lists and export text (reset by
 * clearPage), the testParametersChanged flag set by the category checkboxes and the static
 * cancelTest flag. The borderless window also draws its own title buttons and handles drag,
 * resize, fade-in and keyboard shortcuts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SMPDiag
{
    public class SwatToolsForm : Form
    {
        /// <summary>
        /// Combined with the three version numbers by getTitle, so these values give the window
        /// caption "SMP Diag 0.0.503 Alpha".
        /// </summary>
        internal static string title = "SMP Diag";
        internal static long majorVersion = 0;
        internal static long minorVersion = 0;
        internal static long buildVersion = 503;

        private System.Windows.Forms.Splitter splitter1;
        private ComboBox errorLevelComboBox;
        private Label errorLevelLabel;
        /// <summary>
        /// Foreground colour given to result labels at the Action level in
        /// AddedTestResultsToSummary.
        /// </summary>
        public static Color ErrorColor = Color.Maroon;
        private FlowLayoutPanel summaryFlowLayoutPanel;
        /// <summary>
        /// Runs every 30 ms from the constructor onward and raises Opacity until the form is fully
        /// shown.
        /// </summary>
        private Timer fadeInTimer;
        private FlowLayoutPanel categoriesflowLayoutPanel;
        private Label categoriesLabel;
        private CheckBox inventoryCheckBox;
        private CheckBox assetCheckBox;
        private CheckBox DSCheckBox;
        private CheckBox patchCheckBox;
        private CheckBox SQLCheckBox;
        private CheckBox taskCheckBox;
        private CheckBox SMPCheckBox;
        private Label searchLabel;
        private TextBox searchTextBox;
        private Panel searchPanel;
        private PictureBox resizePictureBox;
        private PictureBox maximizePictureBox;
        private PictureBox minimizePictureBox;
        private PictureBox helpPictureBox;
        private Label summaryLabel;
        private PictureBox rightBoarderPictureBox;
        private PictureBox bottomPictureBox;
        private PictureBox runPictureBox;
        private PictureBox blackLowerLeftPictureBox;
        private PictureBox searchPictureBox;
        private PictureBox rightTilePictureBox;
        private PictureBox closePictureBox;
        private PictureBox logoPictureBox;
        /// <summary>
        /// Set at the start of each runSummary and written into every export line of that run, so
        /// all lines of one run share a timestamp.
        /// </summary>
        private DateTime runtime;
        private PictureBox exportPictureBox;
        private FlowLayoutPanel allNoneFlowLayoutPanel;
        private Button allCategoriesButton;
        private Button noneCategoriesButton;
        private PictureBox SQLPictureBox;
        /// <summary>
        /// Captured in the constructor and restored on mouse-up after a drag or resize changed the
        /// cursor.
        /// </summary>
        private Cursor defaultCursor;

        /// <summary>
        /// Disposes the designer container, which owns fadeInTimer, before the base form releases
        /// its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout for a 900x700 client area. SMP, SQL and Task start checked and the other
        /// category boxes start unchecked. The search panel starts disabled. All seven category
        /// checkboxes are direct children of categoriesflowLayoutPanel, which ChangeAllCategories
        /// relies on.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SwatToolsForm));
            this.splitter1 = new System.Windows.Forms.Splitter();
            this.errorLevelComboBox = new System.Windows.Forms.ComboBox();
            this.errorLevelLabel = new System.Windows.Forms.Label();
            this.fadeInTimer = new System.Windows.Forms.Timer(this.components);
            this.categoriesflowLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.categoriesLabel = new System.Windows.Forms.Label();
            this.SMPCheckBox = new System.Windows.Forms.CheckBox();
            this.SQLCheckBox = new System.Windows.Forms.CheckBox();
            this.taskCheckBox = new System.Windows.Forms.CheckBox();
            this.patchCheckBox = new System.Windows.Forms.CheckBox();
            this.DSCheckBox = new System.Windows.Forms.CheckBox();
            this.inventoryCheckBox = new System.Windows.Forms.CheckBox();
            this.assetCheckBox = new System.Windows.Forms.CheckBox();
            this.allNoneFlowLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.allCategoriesButton = new System.Windows.Forms.Button();
            this.noneCategoriesButton = new System.Windows.Forms.Button();
            this.summaryFlowLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.searchLabel = new System.Windows.Forms.Label();
            this.searchTextBox = new System.Windows.Forms.TextBox();
            this.searchPanel = new System.Windows.Forms.Panel();
            this.searchPictureBox = new System.Windows.Forms.PictureBox();
            this.resizePictureBox = new System.Windows.Forms.PictureBox();
            this.maximizePictureBox = new System.Windows.Forms.PictureBox();
            this.minimizePictureBox = new System.Windows.Forms.PictureBox();
            this.helpPictureBox = new System.Windows.Forms.PictureBox();
            this.summaryLabel = new System.Windows.Forms.Label();
            this.rightBoarderPictureBox = new System.Windows.Forms.PictureBox();
            this.bottomPictureBox = new System.Windows.Forms.PictureBox();
            this.runPictureBox = new System.Windows.Forms.PictureBox();
            this.blackLowerLeftPictureBox = new System.Windows.Forms.PictureBox();
            this.rightTilePictureBox = new System.Windows.Forms.PictureBox();
            this.closePictureBox = new System.Windows.Forms.PictureBox();
            this.logoPictureBox = new System.Windows.Forms.PictureBox();
            this.exportPictureBox = new System.Windows.Forms.PictureBox();
            this.SQLPictureBox = new System.Windows.Forms.PictureBox();
            this.categoriesflowLayoutPanel.SuspendLayout();
            this.allNoneFlowLayoutPanel.SuspendLayout();
            this.searchPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.searchPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.resizePictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.maximizePictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.minimizePictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.helpPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.rightBoarderPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.bottomPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.runPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.blackLowerLeftPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.rightTilePictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.closePictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.logoPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.exportPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.SQLPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // splitter1
            // 
            this.splitter1.Location = new System.Drawing.Point(0, 0);
            this.splitter1.Name = "splitter1";
            this.splitter1.Size = new System.Drawing.Size(3, 3);
            this.splitter1.TabIndex = 0;
            this.splitter1.TabStop = false;
            // 
            // errorLevelComboBox
            // 
            this.errorLevelComboBox.FormattingEnabled = true;
            this.errorLevelComboBox.Location = new System.Drawing.Point(532, 7);
            this.errorLevelComboBox.Name = "errorLevelComboBox";
            this.errorLevelComboBox.Size = new System.Drawing.Size(87, 21);
            this.errorLevelComboBox.TabIndex = 2;
            this.errorLevelComboBox.SelectedIndexChanged += new System.EventHandler(this.errorLevelComboBox_SelectedIndexChanged);
            // 
            // errorLevelLabel
            // 
            this.errorLevelLabel.AutoSize = true;
            this.errorLevelLabel.BackColor = System.Drawing.Color.Transparent;
            this.errorLevelLabel.ForeColor = System.Drawing.Color.White;
            this.errorLevelLabel.Location = new System.Drawing.Point(457, 11);
            this.errorLevelLabel.Name = "errorLevelLabel";
            this.errorLevelLabel.Size = new System.Drawing.Size(69, 13);
            this.errorLevelLabel.TabIndex = 1;
            this.errorLevelLabel.Text = "Result Level:";
            // 
            // fadeInTimer
            // 
            this.fadeInTimer.Interval = 30;
            this.fadeInTimer.Tick += new System.EventHandler(this.fadeInTimer_Tick);
            // 
            // categoriesflowLayoutPanel
            // 
            this.categoriesflowLayoutPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.categoriesflowLayoutPanel.BackColor = System.Drawing.Color.White;
            this.categoriesflowLayoutPanel.Controls.Add(this.categoriesLabel);
            this.categoriesflowLayoutPanel.Controls.Add(this.SMPCheckBox);
            this.categoriesflowLayoutPanel.Controls.Add(this.SQLCheckBox);
            this.categoriesflowLayoutPanel.Controls.Add(this.taskCheckBox);
            this.categoriesflowLayoutPanel.Controls.Add(this.patchCheckBox);
            this.categoriesflowLayoutPanel.Controls.Add(this.DSCheckBox);
            this.categoriesflowLayoutPanel.Controls.Add(this.inventoryCheckBox);
            this.categoriesflowLayoutPanel.Controls.Add(this.assetCheckBox);
            this.categoriesflowLayoutPanel.Controls.Add(this.allNoneFlowLayoutPanel);
            this.categoriesflowLayoutPanel.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.categoriesflowLayoutPanel.Location = new System.Drawing.Point(57, 285);
            this.categoriesflowLayoutPanel.Name = "categoriesflowLayoutPanel";
            this.categoriesflowLayoutPanel.Size = new System.Drawing.Size(118, 390);
            this.categoriesflowLayoutPanel.TabIndex = 9;
            // 
            // categoriesLabel
            // 
            this.categoriesLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.categoriesLabel.AutoSize = true;
            this.categoriesLabel.BackColor = System.Drawing.Color.Transparent;
            this.categoriesLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.categoriesLabel.Location = new System.Drawing.Point(3, 0);
            this.categoriesLabel.Name = "categoriesLabel";
            this.categoriesLabel.Padding = new System.Windows.Forms.Padding(20, 5, 5, 5);
            this.categoriesLabel.Size = new System.Drawing.Size(112, 27);
            this.categoriesLabel.TabIndex = 10;
            this.categoriesLabel.Text = "Categories";
            // 
            // SMPCheckBox
            // 
            this.SMPCheckBox.AutoSize = true;
            this.SMPCheckBox.BackColor = System.Drawing.Color.Transparent;
            this.SMPCheckBox.Checked = true;
            this.SMPCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.SMPCheckBox.Location = new System.Drawing.Point(3, 30);
            this.SMPCheckBox.Name = "SMPCheckBox";
            this.SMPCheckBox.Size = new System.Drawing.Size(49, 17);
            this.SMPCheckBox.TabIndex = 11;
            this.SMPCheckBox.Text = "SMP";
            this.SMPCheckBox.UseVisualStyleBackColor = false;
            this.SMPCheckBox.CheckedChanged += new System.EventHandler(this.CheckBox_CheckedChanged);
            // 
            // SQLCheckBox
            // 
            this.SQLCheckBox.AutoSize = true;
            this.SQLCheckBox.BackColor = System.Drawing.Color.Transparent;
            this.SQLCheckBox.Checked = true;
            this.SQLCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.SQLCheckBox.Location = new System.Drawing.Point(3, 53);
            this.SQLCheckBox.Name = "SQLCheckBox";
            this.SQLCheckBox.Size = new System.Drawing.Size(47, 17);
            this.SQLCheckBox.TabIndex = 12;
            this.SQLCheckBox.Text = "SQL";
            this.SQLCheckBox.UseVisualStyleBackColor = false;
            this.SQLCheckBox.CheckedChanged += new System.EventHandler(this.CheckBox_CheckedChanged);
            // 
            // taskCheckBox
            // 
            this.taskCheckBox.AutoSize = true;
            this.taskCheckBox.BackColor = System.Drawing.Color.Transparent;
            this.taskCheckBox.Checked = true;
            this.taskCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.taskCheckBox.Location = new System.Drawing.Point(3, 76);
            this.taskCheckBox.Name = "taskCheckBox";
            this.taskCheckBox.Size = new System.Drawing.Size(50, 17);
            this.taskCheckBox.TabIndex = 13;
            this.taskCheckBox.Text = "Task";
            this.taskCheckBox.UseVisualStyleBackColor = false;
            this.taskCheckBox.CheckedChanged += new System.EventHandler(this.CheckBox_CheckedChanged);
            // 
            // patchCheckBox
            // 
            this.patchCheckBox.AutoSize = true;
            this.patchCheckBox.BackColor = System.Drawing.Color.Transparent;
            this.patchCheckBox.Location = new System.Drawing.Point(3, 99);
            this.patchCheckBox.Name = "patchCheckBox";
            this.patchCheckBox.Size = new System.Drawing.Size(54, 17);
            this.patchCheckBox.TabIndex = 14;
            this.patchCheckBox.Text = "Patch";
            this.patchCheckBox.UseVisualStyleBackColor = false;
            this.patchCheckBox.CheckedChanged += new System.EventHandler(this.CheckBox_CheckedChanged);
            // 
            // DSCheckBox
            // 
            this.DSCheckBox.AutoSize = true;
            this.DSCheckBox.BackColor = System.Drawing.Color.Transparent;
            this.DSCheckBox.Location = new System.Drawing.Point(3, 122);
            this.DSCheckBox.Name = "DSCheckBox";
            this.DSCheckBox.Size = new System.Drawing.Size(41, 17);
            this.DSCheckBox.TabIndex = 15;
            this.DSCheckBox.Text = "DS";
            this.DSCheckBox.UseVisualStyleBackColor = false;
            this.DSCheckBox.CheckedChanged += new System.EventHandler(this.CheckBox_CheckedChanged);
            // 
            // inventoryCheckBox
            // 
            this.inventoryCheckBox.AutoSize = true;
            this.inventoryCheckBox.BackColor = System.Drawing.Color.Transparent;
            this.inventoryCheckBox.Location = new System.Drawing.Point(3, 145);
            this.inventoryCheckBox.Name = "inventoryCheckBox";
            this.inventoryCheckBox.Size = new System.Drawing.Size(70, 17);
            this.inventoryCheckBox.TabIndex = 16;
            this.inventoryCheckBox.Text = "Inventory";
            this.inventoryCheckBox.UseVisualStyleBackColor = false;
            this.inventoryCheckBox.CheckedChanged += new System.EventHandler(this.CheckBox_CheckedChanged);
            // 
            // assetCheckBox
            // 
            this.assetCheckBox.AutoSize = true;
            this.assetCheckBox.BackColor = System.Drawing.Color.Transparent;
            this.assetCheckBox.Location = new System.Drawing.Point(3, 168);
            this.assetCheckBox.Name = "assetCheckBox";
            this.assetCheckBox.Size = new System.Drawing.Size(52, 17);
            this.assetCheckBox.TabIndex = 17;
            this.assetCheckBox.Text = "Asset";
            this.assetCheckBox.UseVisualStyleBackColor = false;
            this.assetCheckBox.CheckedChanged += new System.EventHandler(this.CheckBox_CheckedChanged);
            // 
            // allNoneFlowLayoutPanel
            // 
            this.allNoneFlowLayoutPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.allNoneFlowLayoutPanel.AutoSize = true;
            this.allNoneFlowLayoutPanel.Controls.Add(this.allCategoriesButton);
            this.allNoneFlowLayoutPanel.Controls.Add(this.noneCategoriesButton);
            this.allNoneFlowLayoutPanel.Location = new System.Drawing.Point(3, 191);
            this.allNoneFlowLayoutPanel.Name = "allNoneFlowLayoutPanel";
            this.allNoneFlowLayoutPanel.Size = new System.Drawing.Size(112, 29);
            this.allNoneFlowLayoutPanel.TabIndex = 18;
            // 
            // allCategoriesButton
            // 
            this.allCategoriesButton.Location = new System.Drawing.Point(3, 3);
            this.allCategoriesButton.Name = "allCategoriesButton";
            this.allCategoriesButton.Size = new System.Drawing.Size(50, 23);
            this.allCategoriesButton.TabIndex = 19;
            this.allCategoriesButton.Text = "ALL";
            this.allCategoriesButton.UseVisualStyleBackColor = true;
            this.allCategoriesButton.Click += new System.EventHandler(this.allCategoriesButton_Click);
            // 
            // noneCategoriesButton
            // 
            this.noneCategoriesButton.Location = new System.Drawing.Point(59, 3);
            this.noneCategoriesButton.Name = "noneCategoriesButton";
            this.noneCategoriesButton.Size = new System.Drawing.Size(50, 23);
            this.noneCategoriesButton.TabIndex = 20;
            this.noneCategoriesButton.Text = "NONE";
            this.noneCategoriesButton.UseVisualStyleBackColor = true;
            this.noneCategoriesButton.Click += new System.EventHandler(this.noneCategoriesButton_Click);
            // 
            // summaryFlowLayoutPanel
            // 
            this.summaryFlowLayoutPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.summaryFlowLayoutPanel.AutoScroll = true;
            this.summaryFlowLayoutPanel.BackColor = System.Drawing.Color.White;
            this.summaryFlowLayoutPanel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.summaryFlowLayoutPanel.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.summaryFlowLayoutPanel.Location = new System.Drawing.Point(231, 39);
            this.summaryFlowLayoutPanel.Margin = new System.Windows.Forms.Padding(0);
            this.summaryFlowLayoutPanel.Name = "summaryFlowLayoutPanel";
            this.summaryFlowLayoutPanel.Size = new System.Drawing.Size(664, 636);
            this.summaryFlowLayoutPanel.TabIndex = 103;
            this.summaryFlowLayoutPanel.WrapContents = false;
            // 
            // searchLabel
            // 
            this.searchLabel.AutoSize = true;
            this.searchLabel.BackColor = System.Drawing.Color.Transparent;
            this.searchLabel.ForeColor = System.Drawing.Color.White;
            this.searchLabel.Location = new System.Drawing.Point(3, 8);
            this.searchLabel.Name = "searchLabel";
            this.searchLabel.Size = new System.Drawing.Size(44, 13);
            this.searchLabel.TabIndex = 102;
            this.searchLabel.Text = "Search:";
            // 
            // searchTextBox
            // 
            this.searchTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.searchTextBox.Location = new System.Drawing.Point(70, 5);
            this.searchTextBox.Name = "searchTextBox";
            this.searchTextBox.Size = new System.Drawing.Size(147, 20);
            this.searchTextBox.TabIndex = 103;
            this.searchTextBox.TextChanged += new System.EventHandler(this.searchTextBox_TextChanged);
            // 
            // searchPanel
            // 
            this.searchPanel.BackColor = System.Drawing.Color.Transparent;
            this.searchPanel.Controls.Add(this.searchPictureBox);
            this.searchPanel.Controls.Add(this.searchTextBox);
            this.searchPanel.Controls.Add(this.searchLabel);
            this.searchPanel.Enabled = false;
            this.searchPanel.Location = new System.Drawing.Point(228, 2);
            this.searchPanel.Name = "searchPanel";
            this.searchPanel.Size = new System.Drawing.Size(223, 28);
            this.searchPanel.TabIndex = 0;
            // 
            // searchPictureBox
            // 
            this.searchPictureBox.BackColor = System.Drawing.Color.Transparent;
            this.searchPictureBox.BackgroundImage = global::SMPDiag.Properties.Resources.search;
            this.searchPictureBox.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.searchPictureBox.Location = new System.Drawing.Point(46, 5);
            this.searchPictureBox.Name = "searchPictureBox";
            this.searchPictureBox.Size = new System.Drawing.Size(20, 20);
            this.searchPictureBox.TabIndex = 119;
            this.searchPictureBox.TabStop = false;
            this.searchPictureBox.Click += new System.EventHandler(this.searchPictureBox_Click);
            // 
            // resizePictureBox
            // 
            this.resizePictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.resizePictureBox.BackColor = System.Drawing.Color.LightGray;
            this.resizePictureBox.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("resizePictureBox.BackgroundImage")));
            this.resizePictureBox.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.resizePictureBox.Location = new System.Drawing.Point(875, 677);
            this.resizePictureBox.Name = "resizePictureBox";
            this.resizePictureBox.Size = new System.Drawing.Size(19, 17);
            this.resizePictureBox.TabIndex = 108;
            this.resizePictureBox.TabStop = false;
            this.resizePictureBox.MouseDown += new System.Windows.Forms.MouseEventHandler(this.resizePictureBox_MouseDown);
            this.resizePictureBox.MouseMove += new System.Windows.Forms.MouseEventHandler(this.resizePictureBox_MouseMove);
            this.resizePictureBox.MouseUp += new System.Windows.Forms.MouseEventHandler(this.resizePictureBox_MouseUp);
            // 
            // maximizePictureBox
            // 
            this.maximizePictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.maximizePictureBox.BackColor = System.Drawing.Color.Black;
            this.maximizePictureBox.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("maximizePictureBox.BackgroundImage")));
            this.maximizePictureBox.Image = global::SMPDiag.Properties.Resources.max_Default;
            this.maximizePictureBox.Location = new System.Drawing.Point(822, 7);
            this.maximizePictureBox.Name = "maximizePictureBox";
            this.maximizePictureBox.Size = new System.Drawing.Size(30, 20);
            this.maximizePictureBox.TabIndex = 109;
            this.maximizePictureBox.TabStop = false;
            this.maximizePictureBox.Click += new System.EventHandler(this.maximizePictureBox_Click);
            this.maximizePictureBox.MouseEnter += new System.EventHandler(this.maximizePictureBox_MouseEnter);
            this.maximizePictureBox.MouseLeave += new System.EventHandler(this.maximizePictureBox_MouseLeave);
            // 
            // minimizePictureBox
            // 
            this.minimizePictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.minimizePictureBox.BackColor = System.Drawing.Color.Black;
            this.minimizePictureBox.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("minimizePictureBox.BackgroundImage")));
            this.minimizePictureBox.Image = global::SMPDiag.Properties.Resources.min_Default;
            this.minimizePictureBox.Location = new System.Drawing.Point(786, 7);
            this.minimizePictureBox.Name = "minimizePictureBox";
            this.minimizePictureBox.Size = new System.Drawing.Size(30, 20);
            this.minimizePictureBox.TabIndex = 110;
            this.minimizePictureBox.TabStop = false;
            this.minimizePictureBox.Click += new System.EventHandler(this.minimizePictureBox_Click);
            this.minimizePictureBox.MouseEnter += new System.EventHandler(this.minimizePictureBox_MouseEnter);
            this.minimizePictureBox.MouseLeave += new System.EventHandler(this.minimizePictureBox_MouseLeave);
            // 
            // helpPictureBox
            // 
            this.helpPictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.helpPictureBox.BackColor = System.Drawing.Color.Black;
            this.helpPictureBox.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("helpPictureBox.BackgroundImage")));
            this.helpPictureBox.Image = global::SMPDiag.Properties.Resources.Question_Default;
            this.helpPictureBox.Location = new System.Drawing.Point(750, 7);
            this.helpPictureBox.Name = "helpPictureBox";
            this.helpPictureBox.Size = new System.Drawing.Size(30, 20);
            this.helpPictureBox.TabIndex = 112;
            this.helpPictureBox.TabStop = false;
            this.helpPictureBox.Click += new System.EventHandler(this.helpPictureBox_Click);
            this.helpPictureBox.MouseEnter += new System.EventHandler(this.helpPictureBox_MouseEnter);
            this.helpPictureBox.MouseLeave += new System.EventHandler(this.helpPictureBox_MouseLeave);
            // 
            // summaryLabel
            // 
            this.summaryLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.summaryLabel.BackColor = System.Drawing.Color.LightGray;
            this.summaryLabel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.summaryLabel.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.summaryLabel.Font = new System.Drawing.Font("Narkisim", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.summaryLabel.Location = new System.Drawing.Point(227, 675);
            this.summaryLabel.Name = "summaryLabel";
            this.summaryLabel.Size = new System.Drawing.Size(668, 20);
            this.summaryLabel.TabIndex = 113;
            this.summaryLabel.Text = "Ready to run test.";
            this.summaryLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // rightBoarderPictureBox
            // 
            this.rightBoarderPictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.rightBoarderPictureBox.BackColor = System.Drawing.Color.Black;
            this.rightBoarderPictureBox.Location = new System.Drawing.Point(895, 0);
            this.rightBoarderPictureBox.Name = "rightBoarderPictureBox";
            this.rightBoarderPictureBox.Size = new System.Drawing.Size(5, 699);
            this.rightBoarderPictureBox.TabIndex = 114;
            this.rightBoarderPictureBox.TabStop = false;
            // 
            // bottomPictureBox
            // 
            this.bottomPictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.bottomPictureBox.BackColor = System.Drawing.Color.White;
            this.bottomPictureBox.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("bottomPictureBox.BackgroundImage")));
            this.bottomPictureBox.Location = new System.Drawing.Point(0, 689);
            this.bottomPictureBox.Name = "bottomPictureBox";
            this.bottomPictureBox.Size = new System.Drawing.Size(232, 5);
            this.bottomPictureBox.TabIndex = 115;
            this.bottomPictureBox.TabStop = false;
            // 
            // runPictureBox
            // 
            this.runPictureBox.BackColor = System.Drawing.Color.Transparent;
            this.runPictureBox.BackgroundImage = global::SMPDiag.Properties.Resources.buttonhover;
            this.runPictureBox.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.runPictureBox.Location = new System.Drawing.Point(31, 29);
            this.runPictureBox.Name = "runPictureBox";
            this.runPictureBox.Size = new System.Drawing.Size(165, 165);
            this.runPictureBox.TabIndex = 116;
            this.runPictureBox.TabStop = false;
            this.runPictureBox.Click += new System.EventHandler(this.runPictureBox_Click);
            this.runPictureBox.MouseEnter += new System.EventHandler(this.runPictureBox_MouseEnter);
            this.runPictureBox.MouseLeave += new System.EventHandler(this.runPictureBox_MouseLeave);
            // 
            // blackLowerLeftPictureBox
            // 
            this.blackLowerLeftPictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.blackLowerLeftPictureBox.BackColor = System.Drawing.Color.Black;
            this.blackLowerLeftPictureBox.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.blackLowerLeftPictureBox.Location = new System.Drawing.Point(0, 695);
            this.blackLowerLeftPictureBox.Name = "blackLowerLeftPictureBox";
            this.blackLowerLeftPictureBox.Size = new System.Drawing.Size(900, 5);
            this.blackLowerLeftPictureBox.TabIndex = 113;
            this.blackLowerLeftPictureBox.TabStop = false;
            // 
            // rightTilePictureBox
            // 
            this.rightTilePictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.rightTilePictureBox.BackColor = System.Drawing.Color.Black;
            this.rightTilePictureBox.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("rightTilePictureBox.BackgroundImage")));
            this.rightTilePictureBox.Location = new System.Drawing.Point(890, 0);
            this.rightTilePictureBox.Name = "rightTilePictureBox";
            this.rightTilePictureBox.Size = new System.Drawing.Size(10, 39);
            this.rightTilePictureBox.TabIndex = 118;
            this.rightTilePictureBox.TabStop = false;
            // 
            // closePictureBox
            // 
            this.closePictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.closePictureBox.BackColor = System.Drawing.Color.Black;
            this.closePictureBox.BackgroundImage = global::SMPDiag.Properties.Resources.buttonBackground;
            this.closePictureBox.Image = global::SMPDiag.Properties.Resources.X_Default;
            this.closePictureBox.Location = new System.Drawing.Point(858, 7);
            this.closePictureBox.Name = "closePictureBox";
            this.closePictureBox.Size = new System.Drawing.Size(30, 20);
            this.closePictureBox.TabIndex = 119;
            this.closePictureBox.TabStop = false;
            this.closePictureBox.Click += new System.EventHandler(this.closePictureBox_Click);
            this.closePictureBox.MouseEnter += new System.EventHandler(this.closePictureBox_MouseEnter);
            this.closePictureBox.MouseLeave += new System.EventHandler(this.closePictureBox_MouseLeave);
            // 
            // logoPictureBox
            // 
            this.logoPictureBox.BackColor = System.Drawing.Color.Transparent;
            this.logoPictureBox.BackgroundImage = global::SMPDiag.Properties.Resources.Diag_Tool_Logo;
            this.logoPictureBox.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.logoPictureBox.Location = new System.Drawing.Point(44, 227);
            this.logoPictureBox.Name = "logoPictureBox";
            this.logoPictureBox.Size = new System.Drawing.Size(141, 60);
            this.logoPictureBox.TabIndex = 118;
            this.logoPictureBox.TabStop = false;
            // 
            // exportPictureBox
            // 
            this.exportPictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.exportPictureBox.BackColor = System.Drawing.Color.Black;
            this.exportPictureBox.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("exportPictureBox.BackgroundImage")));
            this.exportPictureBox.Image = global::SMPDiag.Properties.Resources.Save_Button_Default;
            this.exportPictureBox.Location = new System.Drawing.Point(678, 7);
            this.exportPictureBox.Name = "exportPictureBox";
            this.exportPictureBox.Size = new System.Drawing.Size(30, 20);
            this.exportPictureBox.TabIndex = 120;
            this.exportPictureBox.TabStop = false;
            this.exportPictureBox.Click += new System.EventHandler(this.exportPictureBox_Click);
            this.exportPictureBox.MouseEnter += new System.EventHandler(this.exportPictureBox_MouseEnter);
            this.exportPictureBox.MouseLeave += new System.EventHandler(this.exportPictureBox_MouseLeave);
            // 
            // SQLPictureBox
            // 
            this.SQLPictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.SQLPictureBox.BackColor = System.Drawing.Color.Black;
            this.SQLPictureBox.BackgroundImage = global::SMPDiag.Properties.Resources.SQL;
            this.SQLPictureBox.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.SQLPictureBox.Location = new System.Drawing.Point(714, 7);
            this.SQLPictureBox.Name = "SQLPictureBox";
            this.SQLPictureBox.Size = new System.Drawing.Size(30, 20);
            this.SQLPictureBox.TabIndex = 121;
            this.SQLPictureBox.TabStop = false;
            this.SQLPictureBox.Click += new System.EventHandler(this.SQLPictureBox_Click);
            // 
            // SwatToolsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Red;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.ClientSize = new System.Drawing.Size(900, 700);
            this.ControlBox = false;
            this.Controls.Add(this.exportPictureBox);
            this.Controls.Add(this.closePictureBox);
            this.Controls.Add(this.helpPictureBox);
            this.Controls.Add(this.minimizePictureBox);
            this.Controls.Add(this.maximizePictureBox);
            this.Controls.Add(this.resizePictureBox);
            this.Controls.Add(this.summaryLabel);
            this.Controls.Add(this.summaryFlowLayoutPanel);
            this.Controls.Add(this.errorLevelComboBox);
            this.Controls.Add(this.runPictureBox);
            this.Controls.Add(this.logoPictureBox);
            this.Controls.Add(this.categoriesflowLayoutPanel);
            this.Controls.Add(this.searchPanel);
            this.Controls.Add(this.errorLevelLabel);
            this.Controls.Add(this.bottomPictureBox);
            this.Controls.Add(this.blackLowerLeftPictureBox);
            this.Controls.Add(this.SQLPictureBox);
            this.Controls.Add(this.rightTilePictureBox);
            this.Controls.Add(this.rightBoarderPictureBox);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(900, 700);
            this.Name = "SwatToolsForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SMP Diag";
            this.AutoSizeChanged += new System.EventHandler(this.databaseCredentialsToolStripMenuItem_Click);
            this.Activated += new System.EventHandler(this.SwatToolsForm_Activated);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.SwatToolsForm_FormClosing);
            this.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.SwatToolsForm_MouseDoubleClick);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.SwatToolsForm_MouseDown);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.SwatToolsForm_MouseMove);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.SwatToolsForm_MouseUp);
            this.categoriesflowLayoutPanel.ResumeLayout(false);
            this.categoriesflowLayoutPanel.PerformLayout();
            this.allNoneFlowLayoutPanel.ResumeLayout(false);
            this.searchPanel.ResumeLayout(false);
            this.searchPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.searchPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.resizePictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.maximizePictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.minimizePictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.helpPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.rightBoarderPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.bottomPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.runPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.blackLowerLeftPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.rightTilePictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.closePictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.logoPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.exportPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.SQLPictureBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// Designer container. Components created with it, such as fadeInTimer, are disposed
        /// together in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// A single settings dialog is reused by every path that asks for connection details, while
        /// the static DatabaseSettings members report the current choice.
        /// </summary>
        private DatabaseSettings databaseSettings = new DatabaseSettings();
        private int seed = 0;
        private int code = 0;
        /// <summary>
        /// Becomes true on the first Activated event. Until then runSummary and ExportResults do
        /// nothing, so the SelectedIndex assignment in the constructor cannot start a run.
        /// </summary>
        private Boolean loaded = false;
        private String autoRunStatus = String.Empty;
        /// <summary>
        /// Built by createTests and kept between runs, so a refresh-only run can redisplay stored
        /// results without running the tests again.
        /// </summary>
        private List<cAutoDiagnostic> testList = new List<cAutoDiagnostic>();
        /// <summary>
        /// SQL texts of tests added to the current page, used to detect two tests sharing the same
        /// query.
        /// </summary>
        private List<String> sqlTest = new List<String>();
        /// <summary>
        /// Per-level result lists whose counts feed the summary label. clearPage empties all four
        /// at once.
        /// </summary>
        private List<cAutoDiagnostic> errors = new List<cAutoDiagnostic>();
        private List<cAutoDiagnostic> warnings = new List<cAutoDiagnostic>();
        private List<cAutoDiagnostic> information = new List<cAutoDiagnostic>();
        private List<cAutoDiagnostic> failed = new List<cAutoDiagnostic>();
        /// <summary>
        /// Counts every test passed to AddedTestResultsToSummary, including rows hidden by the
        /// level filter, whereas testSummaryShownCount counts only rows actually added.
        /// </summary>
        private int testNumber = 0;
        private int testSummaryShownCount = 0;
        /// <summary>
        /// Tab-separated text built up row by row during a run and written out as-is by
        /// ExportResults.
        /// </summary>
        private String exportResults = String.Empty;
        /// <summary>
        /// Cleared when the database changes and set after a successful save. While it is false and
        /// tests exist, closing the form asks whether to save.
        /// </summary>
        private Boolean testExported = false;
        private SaveFileDialog saveFileDialog = new SaveFileDialog();
        /// <summary>
        /// Row column positions in pixels. The KB label sits at 5, the 12-pixel icon is
        /// right-aligned to 100 - 12 - 3 = 85, and the result text starts at 102.
        /// </summary>
        private int kbColumnLeft = 5;
        private int detailsColumnLeft = 100;
        /// <summary>
        /// Replaced by a fresh instance at the start of every runTests and closed at its end.
        /// </summary>
        private LoadingDialog loadingDialog = new LoadingDialog();
        /// <summary>
        /// One dialog instance serves clicks on both the result labels and the SQL buttons.
        /// </summary>
        private SQLBehind SQLBehindDialog = new SQLBehind();
        /// <summary>
        /// Connection string of the last run. When it differs, runSummary discards the cached tests
        /// so everything runs again.
        /// </summary>
        private String previousDatabaseTestString = String.Empty;
        /// <summary>
        /// Shared by all rows. Each row's label and button register their "DETAILS" tip with it.
        /// </summary>
        private ToolTip detailsToolTip = new ToolTip();
        public SwatToolsForm()
        {
            InitializeComponent();
            // Double buffering is switched off while the transparency key is applied and turned
            // back on below with the paint styles.
            this.DoubleBuffered = false;
            this.BackColor = Color.Green;
            // With the key equal to the back colour, any area painted in this green is shown as
            // transparent.
            this.TransparencyKey = this.BackColor;

            this.Text = getTitle();
            // Items are added in the order Action, Verify, Information, so index 1 selects Verify
            // and by default Action and Verify results are displayed.
            errorLevelComboBox.Items.Add(eAutoErrorLevel.Action.ToString());
            errorLevelComboBox.Items.Add(eAutoErrorLevel.Verify.ToString());
            errorLevelComboBox.Items.Add(eAutoErrorLevel.Information.ToString());
            errorLevelComboBox.SelectedIndex = 1;
            saveFileDialog.Filter = "Text Files | *.txt";
            // Export and search stay unavailable until runTests has produced results.
            exportPictureBox.Visible = false;
            searchPanel.Enabled = false;

            this.DoubleBuffered = true;
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            this.UpdateStyles();
            summaryFlowLayoutPanel.Focus();
            // Starts the fade-in. Each tick adds 0.05 to Opacity until it reaches 1.
            fadeInTimer.Enabled = true;
            defaultCursor = Cursor.Current;
        }

        /// <summary>
        /// When refreshOnly is true, stored results are redisplayed unless the category selection
        /// changed. When it is false, every displayed test runs again.
        /// </summary>
        private void runSummary(Boolean refreshOnly)
        {
            // Asks for settings when none are chosen. If the dialog still leaves no database
            // selected, the next check skips the run entirely.
            if (!DatabaseSettings.isDatabaseSelected())
            {
                databaseSettings.ShowDialog();
            }
            // Requires a selected database, a form that has been activated at least once and a
            // visible window.
            if (DatabaseSettings.isDatabaseSelected() && loaded == true && this.Visible == true)
            {
                runtime = DateTime.Now;
                Cursor.Current = Cursors.WaitCursor;
                if (DatabaseSettings.isDatabaseSelected())
                {
                    try
                    {
                        // A different connection string empties testList, so runTests rebuilds and
                        // fully reruns the tests. Results of the previous database no longer count
                        // as exported.
                        if (previousDatabaseTestString != DatabaseSettings.getFullConnectionString())
                        {
                            clearTests();
                            testExported = false;
                            previousDatabaseTestString = DatabaseSettings.getFullConnectionString();
                        }
                        runTests(refreshOnly);
                    }
                    catch (Exception ex)
                    {
                        // Any exception escaping runTests is reported in a message box instead of
                        // ending the application.
                        MessageBox.Show("An exception occured while running one of the summary tests: " + ex.Message);
                    }
                }
                Cursor.Current = Cursors.Default;
                // The static cancel flag is cleared after every run, so a cancel only affects the
                // run that was in progress.
                cancelTest = false;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Empties the test list as well as the page. The next runTests then sees a count of zero
        /// and calls createTests.
        /// </summary>
        private void clearTests()
        {
            testList.Clear();
            clearPage();
        }

        private void closeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void databaseCredentialsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            databaseSettings.ShowDialog();
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShowAbout();
        }

        /// <summary>
        /// Shows the about box modally and disposes it once it closes.
        /// </summary>
        private void ShowAbout()
        {
            AboutBox aboutBox = new AboutBox();
            aboutBox.ShowDialog();
            aboutBox.Dispose();
        }


        /// <summary>
        /// Renders every test, grouped by category, into a cleared page. The loading dialog shows
        /// progress, and the form is disabled until the loop ends.
        /// </summary>
        private void runTests(Boolean refreshOnly)
        {
            clearPage();
            loadingDialog = new LoadingDialog();
            loadingDialog.Show();

            // Set on every run, and first made available here after startup.
            exportPictureBox.Visible = true;
            searchPanel.Enabled = true;

            try
            {
                // Disabling the form blocks user input while Application.DoEvents below still lets
                // the window and loading dialog repaint.
                this.Enabled = false;
                // Tests are rerun when a full run was requested or when a category checkbox
                // changed since the last run. For example, changing the result level calls
                // runSummary(true), and with unchanged checkboxes no test runs again.
                Boolean testFullRefresh = !refreshOnly || testParametersChanged;
               

                clearPage();
                
                // An empty list means no stored results exist, so the list is built and a full run
                // is forced.
                if (testList.Count == 0)
                {
                    testFullRefresh = true;
                    createTests();
                }

                // One pass over the whole list per category value from 0 to NONE, so rows come out
                // grouped in enum order. A test whose category is outside that range is never
                // reached.
                for (int i = 0; i <= (int)eTestCategory.NONE; i++)
                {
                    foreach (cAutoDiagnostic test in testList)
                    {
                        // Each test has its own catch, so an exception from one test skips it
                        // silently and the loop moves on to the next.
                        try
                        {
                            // Only the inner loop breaks. Later category passes also break on
                            // their first test, because the flag stays set until runSummary clears
                            // it.
                            if (cancelTest)
                            {
                                break;
                            }
                            // Processes pending window messages between tests so the interface
                            // keeps painting during a long run.
                            Application.DoEvents();
                            if (test.getCategory() == (eTestCategory)i)
                            {
                                switch (test.getCategory())
                                {
                                    case eTestCategory.SMP:
                                        if (SMPCheckBox.Checked)
                                            DisplayTestIfNew(testFullRefresh, test);
                                        break;
                                    case eTestCategory.SQL:
                                        if (SQLCheckBox.Checked)
                                            DisplayTestIfNew(testFullRefresh, test);
                                        break;
                                    case eTestCategory.PATCH:
                                        if (patchCheckBox.Checked)
                                            DisplayTestIfNew(testFullRefresh, test);
                                        break;
                                    case eTestCategory.TASK:
                                        if (taskCheckBox.Checked)
                                            DisplayTestIfNew(testFullRefresh, test);
                                        break;
                                    case eTestCategory.DS:
                                        if (DSCheckBox.Checked)
                                            DisplayTestIfNew(testFullRefresh, test);
                                        break;
                                    case eTestCategory.ASSET:
                                        if (assetCheckBox.Checked)
                                            DisplayTestIfNew(testFullRefresh, test);
                                        break;
                                    case eTestCategory.INVENTORY:
                                        if (inventoryCheckBox.Checked)
                                            DisplayTestIfNew(testFullRefresh, test);
                                        break;
                                    // Categories without a checkbox, such as NONE, are run but
                                    // never displayed or counted.
                                    default:
                                        test.runTest();
                                        break;
                                }
                                // Releases the test's database connection as soon as that test is
                                // handled.
                                test.cleanUpSQLConnection();
                            }
                        }
                        catch (Exception)
                        {
                            
                        }
                    }
                    // Reset inside the category loop. testFullRefresh has already captured the
                    // value, so this run's behaviour does not change.
                    testParametersChanged = false;
                }
                
            }
            catch (Exception ex)
            {
                MessageBox.Show("An exception occured while running one of the summary tests: " + ex.Message);
            }
            
            // Releases connections of every test, including unchecked ones, even when the loop
            // above ended with an exception.
            foreach (cAutoDiagnostic test in testList)
            {
                test.cleanUpSQLConnection();
            }
            
            this.Enabled = true;
            // Reapplies the current search text to the labels just created.
            SearchTests(searchTextBox.Text);
            loadingDialog.Close();
        }

        /// <summary>
        /// Runs the test only on a full refresh, otherwise keeps its last stored results, and in
        /// both cases adds it to the summary.
        /// </summary>
        private void DisplayTestIfNew(Boolean testFullRefresh, cAutoDiagnostic test)
        {
            if (testFullRefresh)
            {
                test.runTest();
            }
            AddedTestResultsToSummary(test);
        }

        private void createTests()
        {
            // Resets a shared cAutoDiagnostic counter before any test is constructed, so every
            // rebuild starts it from the same value.
            cAutoDiagnostic.lastTestID = 100;

            clearTests();
            testList.Add(new cTestCoreSettings());
            testList.Add(new cTestPointfixes());
            testList.Add(new cTestAppPoolsBrokenOut());
            testList.Add(new cTestAgentCount());
            testList.Add(new cTestAgentPolcyInterval());
            testList.Add(new cTestItemTableSize());
            testList.Add(new cTestMismatchedPXEIP());
            testList.Add(new cTestIntentToMerge());
            testList.Add(new cTestVMDuplicate());
            testList.Add(new cTestVMDuplicateResourceKey());
            testList.Add(new cTestVMAsRealComputer());
            testList.Add(new cTestDuplicateSiteServices());
            testList.Add(new cTestAgentBlacklist());
            testList.Add(new cTestItemVersionCount());
            testList.Add(new cTestAgentConnection());
            testList.Add(new cTestEventQueueSize());
            testList.Add(new cTestEventQueueAge());
            testList.Add(new cTestEventQueueProcessing());
            testList.Add(new cTestForwardServerIds());
            testList.Add(new cTestTraceEnabled());
            testList.Add(new cTestLicenceUsage());
            testList.Add(new cTestOldClientsUsingLicenses());
            testList.Add(new cTestSharedGUID());
            testList.Add(new cTestConstrained());
            testList.Add(new cTestHashCodeMissmatches());
            testList.Add(new cTestHDDFreeSpace());
            testList.Add(new cTestRegistrySettings());
            testList.Add(new cTestEnhancedView());
            testList.Add(new cTestPackageServer());
            testList.Add(new cTestNonDefaultOG());
            testList.Add(new cTestPurgineMaintenance());
            testList.Add(new cTestAgentsWithTwoPolicies());
            testList.Add(new cTestSQLPing());
            testList.Add(new cTestParallelismMaxDegree());
            testList.Add(new cTestParallelismThreashold());
            testList.Add(new cTestCXPacket());
            testList.Add(new cTestOptimizeForAdHocWorkloads());
            testList.Add(new cTestArthmeticAbort());
            testList.Add(new cTestAutoShrink());
            testList.Add(new cTestBlocking());
            testList.Add(new cTestRecoveryModel());
            testList.Add(new cTestMaintenancePlanStatus());
            testList.Add(new cTestPotentialIndex());
            testList.Add(new cTestCollation());
            testList.Add(new cTestScheduledTaskDurations());
            testList.Add(new cTestTaskInactiveAgents());
            testList.Add(new cTestTaskAgentBalance());
            testList.Add(new cTestTaskAgentVersion());
            testList.Add(new cTestTaskServerVersion());
            testList.Add(new cTestTaskCleanup());
            testList.Add(new cTestUpdateTaskAssignment());
            testList.Add(new cTestTaskUpdateSummary());
            testList.Add(new cTestPatchLicenseData());
            testList.Add(new cTestPatchAgentsOutOfVersion());
            testList.Add(new cTestPatchAssesmentScanPackage());
            testList.Add(new cTestPatchFilterTargetMembership());
            testList.Add(new cTestPatchAveragePatchesPerPolicy());
            testList.Add(new cTestPatchAveragePatches2());
            testList.Add(new cTestPatchmultipleDSUAPs());
            testList.Add(new cTestPatchSoftwareUpdateAdvertisements());
            testList.Add(new cTestPatchSUAPoliciesNotDefault());
            testList.Add(new cTestPatchDowloadPackageTasks());
            testList.Add(new cTestPatchDistributeUpdatesTasks());
            testList.Add(new cTestPatchBulletinDataIntegrity());
            testList.Add(new cTestPatchVendorGuidMissmatch());
            testList.Add(new cTestPatchSoftwareUpdateDataIntegrity());
            testList.Add(new cTestPatchPoliciesMissingUpdates());
            testList.Add(new cTestDSAgentVersions());
            testList.Add(new cTestDSServerVersions());
            testList.Add(new cTestTaskRunningServer());
            
            // Each cTestLogs entry is built from a search text, an identifier, a category and a
            // final string that is empty for most entries. The category decides which checkbox
            // governs the entry in runTests.
            testList.Add(new cTestLogs("Force an update of collection", "TECH185414", eTestCategory.SMP, String.Empty));
            testList.Add(new cTestLogs("Description: Failed to insert row into table ( INSERT INTO dbo.[Evt_Resource_Merge]", "TECH127477", eTestCategory.SMP, String.Empty));
            testList.Add(new cTestLogs("Altiris.NS.EventRouter+ServerBusyException: Queue was full.", "TECH184437", eTestCategory.SMP, String.Empty));
            testList.Add(new cTestLogs("Description: Error while downloading package: No package sources returned by server (-2147023728)", "HOWTO77389", eTestCategory.SMP, String.Empty));
            testList.Add(new cTestLogs("Description: AltirisSqlHelper.RepeatForDeadlocks(): Non-deadlock exception: Altiris.TaskManagement.Data.TaskExecutionInstanceNotFoundException: Unable to find task instance", "TECH144662", eTestCategory.TASK, String.Empty));
            testList.Add(new cTestLogs("Unable to execute stored procedure CtsKillChildInstancesNotComplete as scalar ", "TECH122199", eTestCategory.TASK, String.Empty));
            testList.Add(new cTestLogs("Unable to find node named \"statusEvt\".  Found node \"\" instead", "TECH47665", eTestCategory.TASK, String.Empty));
            testList.Add(new cTestLogs("Unable to find task instance 00000000-0000-0000-0000-000000000000 in the database.", "TECH144662", eTestCategory.TASK, String.Empty));
            testList.Add(new cTestLogs("Invalid column value 00000000-0000-0000-0000-000000000000, table 'Symantec_CMDB.dbo.ResourceUpdateSummary'", "TECH187099", eTestCategory.TASK, String.Empty));
            testList.Add(new cTestLogs("Description: Subnet in multiple sites", "HOWTO26031", eTestCategory.SMP, String.Empty));
            testList.Add(new cTestLogs("Invalid column name 'FileResourceGuid'.", "TECH47665", eTestCategory.SMP, String.Empty));
            testList.Add(new cTestLogs("fnBarcodeSplitGuidsLarge", "TECH205150", eTestCategory.ASSET, "Barcode solution contains two SQL functions and two SQL stored procedures that are not compatible with SQL Server 2005.  The TECH article has updated versions that will resolve this."));
            testList.Add(new cTestLogs("Altiris_PatchManagementCore_DataAccessLayerPatchManagementCoreUtilitiesDAL.spPMCore_RemoveBadResourceAssociations", "TECH205412", eTestCategory.PATCH, "There is an SQL Stored Procedure called during the PMImport process that is capable of deadlocking in some environments.  The referenced KB Article contains an updated version to help resolve this."));
            testList.Add(new cTestLogs("Could not find stored procedure 'dbo.sp_Inv_Patch_Computers_Subject_For_Licensing_resource_delete'", "TECH205489", eTestCategory.PATCH, String.Empty));
            testList.Add(new cTestLogs("[CDATA[Failed to set coresetting\r\n**CEDUrlStart** :**CEDUrlEnd**\r\n\r\n\r\n( Exception Details: System.UnauthorizedAccessException: Access to the registry key 'HKEY_LOCAL_MACHINE\\Software\\Altiris\\eXpress\\Notification Server' is denied.\r\n", "TECH205759", eTestCategory.SMP, String.Empty));
            testList.Add(new cTestLogs("A 'Replace row (rRow)' has been ignored due to missing non-null fields for data class Inv_Vontu_DLPAgent_Info", "TECH206463", eTestCategory.SMP, String.Empty));
            testList.Add(new cTestLogs("Cannot insert duplicate key in object 'dbo.ResourceMerge'. The duplicate key value is", "TECH206473", eTestCategory.SMP, String.Empty));
            
            
            testList.Add(new cTestSQLTraceEnabled());
            testList.Add(new cTestSubnetCount());
            testList.Add(new cTestLastDBBackup());
            testList.Add(new cTestTableSize());
            testList.Add(new cTestDailySoftwareInventory());
            testList.Add(new cTestPatchPMImportStatus());
            testList.Add(new cTestTaskRunningClient());
            testList.Add(new cTestPatchReplicationPMIOverlap());
            testList.Add(new cTestDSOSType());
            testList.Add(new cTestAssetvContractResource());
            
            
            testList.Add(new cTestADandNDActive());
            testList.Add(new cTestKnownAs());

            testList.Add(new cTestAgentBlacklistActive());

            //XML defined tests in the Tests folder beside SMPDiag.exe
            String xmlTestsFolder = Path.Combine(Path.GetDirectoryName(typeof(SwatToolsForm).Assembly.Location), "Tests");
            // Every *.xml file in a Tests folder next to the executable becomes one test. A
            // missing folder adds nothing, and a file that fails to load is reported and skipped
            // while the others still load.
            if (Directory.Exists(xmlTestsFolder))
            {
                foreach (String xmlTestFile in Directory.GetFiles(xmlTestsFolder, "*.xml"))
                {
                    try
                    {
                        testList.Add(new cXMLTest(File.ReadAllText(xmlTestFile)));
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(String.Format("Unable to load the test \"{0}\": {1}", xmlTestFile, ex.Message));
                    }
                }
            }

         }

        /// <summary>
        /// Resets the page and all per-run tallies but leaves testList alone, so cached tests
        /// survive a redisplay.
        /// </summary>
        private void clearPage()
        {
            summaryFlowLayoutPanel.Controls.Clear();
            summaryFlowLayoutPanel.AutoScroll = true;
            // Scroll positions are reset to 0 so the new results start at the top.
            summaryFlowLayoutPanel.VerticalScroll.Value = 0;
            summaryFlowLayoutPanel.HorizontalScroll.Value = 0;
            summaryFlowLayoutPanel.Controls.Clear();
            // A 7-pixel empty label goes first as top padding above the first row.
            Label spacer = new Label();
            spacer.Height = 7;
            summaryFlowLayoutPanel.Controls.Add(spacer);
            testNumber = 0;
            testSummaryShownCount = 0;
            exportResults = String.Empty;
            sqlTest.Clear();
            errors.Clear();
            warnings.Clear();
            information.Clear();
            failed.Clear();
        }

        private void AddedTestResultsToSummary(cAutoDiagnostic test)
        {
            testNumber++;
            // Each non-empty SQL text is recorded. A repeat is announced in a message box only
            // when a debugger is attached.
            if (test.GetSQL() != String.Empty)
            {
                if (sqlTest.Contains(test.GetSQL()) && Debugger.IsAttached)
                {
                    MessageBox.Show(String.Format("Test: \"{0}\" has the same SQL as another test: \r\n\r\n{1}", test.ToString(), test.GetSQL()));
                }
                else
                {
                    sqlTest.Add(test.GetSQL());
                }
            }
            loadingDialog.SetStatusText(String.Format("Test {0}: {1}",test.getID(), test.ToString()));
            eAutoErrorLevel testLevel = test.getErrorLevel();
            PictureBox icon = new PictureBox();
            icon.Width = 12;
            icon.Height = 12;

            // The label keeps a reference to its test so the click handler can open that test's
            // details.
            cMyTestLabel results = new cMyTestLabel(test);
            Label kbArticle = new Label();
            results.Click +=new EventHandler(resultsLabel_Click);
            results.MouseEnter += new EventHandler(resultsLabel_MouseEnter);
            results.MouseLeave += new EventHandler(resultsLabel_MouseLeave);
            detailsToolTip.SetToolTip(results, "DETAILS");
            detailsToolTip.InitialDelay = 2;
            // Stored on the test so SearchTests can colour the label shown for it.
            test.LastLabelUsed = results;
            string imageName = String.Empty;
            // An empty KB value gives an empty label without a click handler or underline.
            kbArticle.Text = String.Format("{0}", test.getKB()==String.Empty?"":test.getKB().ToUpper());
            kbArticle.AutoSize = true;
            if (test.getKB() != String.Empty)
            {
                kbArticle.Click += new EventHandler(kbArticle_Click);
                kbArticle.Font = new Font(kbArticle.Font, FontStyle.Underline);
            }
            results.Text = String.Format("[{0}]  {1}", test.getID(), test.getTestResults());
            // Every test is exported whether or not its row is shown. Each line holds ID, run
            // time, numeric level, duration in milliseconds with thousand separators (for example
            // 1,234), name and results, separated by tabs.
            exportResults += String.Format("{0}\t{1}\t{2}\t{3:n0}\t{4}\t{5}\r\n", test.getID(), runtime, (int)test.getErrorLevel(),test.testRunTime.TotalMilliseconds, test.ToString(), test.getTestResults());
            results.Tag = test.getKB();
            results.AutoSize = true;
            Boolean show = false;
            icon.BackgroundImageLayout = ImageLayout.Stretch;
            // Action rows always show. Verify rows show when the combo reads Verify or
            // Information. Information, exception and unknown levels show only when the combo
            // reads Information.
            switch (testLevel)
            {
                case eAutoErrorLevel.Action:
                    icon.BackgroundImage = global::SMPDiag.Properties.Resources.delete;
                    results.ForeColor = ErrorColor;
                    errors.Add(test);
                    show = true;
                    break;
                case eAutoErrorLevel.Verify:
                    icon.BackgroundImage = global::SMPDiag.Properties.Resources.StatusModified;
                    results.ForeColor = Color.Blue;
                    warnings.Add(test);
                    show = errorLevelComboBox.Text == eAutoErrorLevel.Verify.ToString() || errorLevelComboBox.Text == eAutoErrorLevel.Information.ToString();
                    break;
                case eAutoErrorLevel.Information:
                    icon.BackgroundImage = global::SMPDiag.Properties.Resources.StatusNormal;
                    information.Add(test);
                    show = errorLevelComboBox.Text == eAutoErrorLevel.Information.ToString();
                    break;

                // Tests that threw, and any level not listed, are counted under "Could not test".
                case eAutoErrorLevel.eTestException:
                    results.ForeColor = Color.Gray;
                    failed.Add(test);
                    show = errorLevelComboBox.Text == eAutoErrorLevel.Information.ToString();
                    break;
                default:
                    results.ForeColor = Color.Black;
                    failed.Add(test);
                    show = errorLevelComboBox.Text == eAutoErrorLevel.Information.ToString();
                    break;
            }
            cMyTestButton sqlButton = new cMyTestButton(test);
            sqlButton.Click += new EventHandler(SQLButton_Click);
            sqlButton.Width = icon.Width;
            sqlButton.Height = icon.Height;
            sqlButton.BackgroundImageLayout = ImageLayout.Stretch;
            detailsToolTip.SetToolTip(sqlButton, "DETAILS");
            detailsToolTip.InitialDelay = 0;
            // When a test has no details, its results text stands in so the details dialog and
            // search still have something to use.
            if (test.getTestDetails() == String.Empty)
                test.setTestDetails(test.getTestResults());
            if (show)
            {
                // With a 12-pixel button the icon lands at 100 - 12 - 3 = 85, just left of the
                // result text at 102.
                icon.Left = detailsColumnLeft - sqlButton.Width - 3;
                kbArticle.Left = kbColumnLeft;
                results.Left = detailsColumnLeft + 2;
                testSummaryShownCount++;
                test.testPanel.Controls.Add(icon);
                test.testPanel.Controls.Add(kbArticle);
                test.testPanel.Controls.Add(results);
                summaryFlowLayoutPanel.Controls.Add(test.testPanel);
            }
            // The totals include hidden rows, since the lists are filled before the show decision.
            summaryLabel.Text = String.Format("Action: {0:n0}    Verify: {1:n0}    Information: {2:n0}    Could not test: {3:n0}    Total tests run: {4:n0}", errors.Count, warnings.Count, information.Count, failed.Count, testNumber);
            summaryLabel.Invalidate();
           
        }

        /// <summary>
        /// Underlines the hovered label. The empty catch ignores any sender that is not a Label.
        /// </summary>
        void resultsLabel_MouseEnter(object sender, EventArgs e)
        {
            try
            {
                Label label = (Label)sender;
                label.Font = new Font(label.Font, FontStyle.Underline);
            }
            catch { }
        }
        void resultsLabel_MouseLeave(object sender, EventArgs e)
        {
            try
            {
                Label label = (Label)sender;
                label.Font = new Font(label.Font, FontStyle.Regular);
            }
            catch { }
        }
        
        /// <summary>
        /// Opens the shared details dialog modally for the test carried by the clicked label.
        /// </summary>
        void resultsLabel_Click(object sender, EventArgs e)
        {
            if (sender is cMyTestLabel)
            {
                cMyTestLabel test = (cMyTestLabel)sender;
                if (test.getTest() != null)
                {
                    SQLBehindDialog.SetTest(test.getTest());
                    SQLBehindDialog.ShowDialog();
                }
            }
        }
        void SQLButton_Click(object sender, EventArgs e)
        {
            if (sender is cMyTestButton)
            {
                cMyTestButton test = (cMyTestButton)sender;
                if (test.getTest() != null)
                {
                    SQLBehindDialog.SetTest(test.getTest());
                    SQLBehindDialog.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Opens a support page address built from the label's text with the system's default
        /// handler. Any failure to launch is ignored.
        /// </summary>
        void kbArticle_Click(object sender, EventArgs e)
        {
            try
            {
                if (sender is Label)
                {
                    System.Diagnostics.Process.Start(string.Format("http://www.symantec.com/business/support/index?page=content&id={0}", ((Label)sender).Text));
                }
            }
            catch (Exception)
            {
                
                
            }
        }

        /// <summary>
        /// Stores the status text and invalidates the form so it is repainted.
        /// </summary>
        internal void setAutoRunStatus(String newStatus)
        {
            autoRunStatus = newStatus;
            this.Invalidate();
        }

        /// <summary>
        /// Redisplays with stored results when the level filter changes, and only once the form has
        /// been activated.
        /// </summary>
        private void errorLevelComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (loaded)
                runSummary(true);
        }

        private void exportButton_Click(object sender, EventArgs e)
        {
            ExportResults();
        }

        /// <summary>
        /// Does nothing before activation or when no run has produced export text. Cancelling the
        /// save dialog leaves testExported false.
        /// </summary>
        private void ExportResults()
        {
            if (loaded && exportResults != String.Empty)
            {
                // Default file name is the server name plus today's date, for example
                // SMPDiag_results_NAME_2024-01-31 with the .txt filter applied.
                saveFileDialog.FileName = String.Format("SMPDiag_results_{0}_{1}", DatabaseSettings.SMPName, DateTime.Now.ToString("yyyy-MM-dd"));
                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                {
                    // CreateText replaces an existing file of that name, and the using block
                    // closes it even if the write fails.
                    using (StreamWriter file = File.CreateText(saveFileDialog.FileName))
                    {
                        file.Write(exportResults);
                    }
                    testExported = true;
                }
            }
        }

        /// <summary>
        /// Static, so CancelTest can be called without a form reference. runSummary clears it after
        /// each run.
        /// </summary>
        static Boolean cancelTest = false;
        internal static void CancelTest()
        {
            cancelTest = true;
        }


        /// <summary>
        /// Empties the test list first, so runSummary(false) rebuilds every test and reruns all
        /// displayed ones.
        /// </summary>
        private void forceRefresh()
        {
            clearTests();
            runSummary(false);
        }

        internal static String getTitle()
        {
            return String.Format("{0} {1}.{2}.{3} Alpha", title, majorVersion, minorVersion, buildVersion);
        }

        private void SwatToolsForm_Activated(object sender, EventArgs e)
        {
            if (!loaded)
            {
                loaded = true;
            }
        }

        /// <summary>
        /// Yes saves and then closes, even if the save dialog is cancelled. No closes without
        /// saving. Cancel keeps the form open. No prompt appears once results were saved or when no
        /// tests exist.
        /// </summary>
        private void SwatToolsForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!testExported && testList.Count != 0)
            {
                DialogResult result;
                result = MessageBox.Show("Save the test results before exiting?", "Save?", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (result == DialogResult.Yes)
                {
                    ExportResults();
                }
                if (result == DialogResult.Cancel)
                {
                    e.Cancel = true;
                }
            }
        }

        private void exportResultsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ExportResults();
        }

        /// <summary>
        /// Starts true so the first run is a full one. Any category checkbox change sets it again.
        /// </summary>
        private Boolean testParametersChanged = true;
        void CheckBox_CheckedChanged(object sender, EventArgs e)
        {
            testParametersChanged = true;
        }

        /// <summary>
        /// An empty search only clears the highlight. Otherwise a case-insensitive substring search
        /// runs over details, results, SQL, SQL details, ID and KB, and matching labels turn
        /// yellow; for example "abc" matches a result reading "xABCy".
        /// </summary>
        private void SearchTests(String searchText)
        {
            if (testList.Count > 0)
            {
                bool display;
                if (searchText == String.Empty)
                {
                    foreach (cAutoDiagnostic test in testList)
                    {
                        if (test.LastLabelUsed != null)
                        {
                            test.LastLabelUsed.BackColor = Color.Transparent;
                        }
                    }
                }
                else
                {
                    searchText = searchText.ToLower();
                    foreach (cAutoDiagnostic test in testList)
                    {
                        display = test.getTestDetails().ToLower().Contains(searchText)
                            || test.getTestResults().ToLower().Contains(searchText)
                            || test.GetSQL().ToLower().Contains(searchText)
                            || test.getSQLDetails().ToLower().Contains(searchText)
                            || test.getID().ToLower().Contains(searchText)
                            || test.getKB().ToLower().Contains(searchText);
                        test.highlightForSearch = display;
                        if (test.LastLabelUsed != null)
                        {
                            test.LastLabelUsed.BackColor = test.highlightForSearch ? Color.Yellow : Color.Transparent;
                        }
                    }
                }
            }
        }

        private void searchTextBox_TextChanged(object sender, EventArgs e)
        {
            SearchTests(searchTextBox.Text);
        }
        
        /// <summary>
        /// Starting from 0, twenty ticks of 0.05 reach full opacity, about 600 ms at the 30 ms
        /// interval.
        /// </summary>
        private void fadeInTimer_Tick(object sender, EventArgs e)
        {
            this.Opacity += 0.05;
            if (this.Opacity >= 1.0)
            {
                fadeInTimer.Enabled = false;
            }
        }

        /// <summary>
        /// True only between mouse-down and mouse-up on the form background or on the resize grip
        /// respectively.
        /// </summary>
        Boolean moveForm = false;
        Boolean resizeForm = false;
        /// <summary>
        /// Remembers where inside the form the mouse was pressed, so the drag keeps that point
        /// under the cursor.
        /// </summary>
        private void SwatToolsForm_MouseDown(object sender, MouseEventArgs e)
        {
            moveForm = true;
            tempMouseX = e.X;
            tempMouseY = e.Y;
            Cursor.Current = System.Windows.Forms.Cursors.SizeAll;
        }
        int tempMouseX = 0;
        int tempMouseY = 0;
        private void SwatToolsForm_MouseMove(object sender, MouseEventArgs e)
        {
            if (moveForm)
            {
                // Screen mouse position minus the grab offset. Pressing at (40,10) with the mouse
                // at screen (500,300) puts the form at (460,290).
                this.SetDesktopLocation(Control.MousePosition.X - tempMouseX, Control.MousePosition.Y - tempMouseY);
            }
        }

        private void SwatToolsForm_MouseUp(object sender, MouseEventArgs e)
        {
            moveForm = false;
            Cursor.Current = defaultCursor;
        }

        private void closePictureBox_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void resizePictureBox_MouseDown(object sender, MouseEventArgs e)
        {
            resizeForm = true;
            tempMouseX = e.X;
            tempMouseY = e.Y;
            Cursor.Current = Cursors.SizeNWSE;
        }

        /// <summary>
        /// Mouse coordinates are relative to the grip, so the change from the press point is added
        /// to the size. Pressing at (5,5) and moving to (15,8) widens by 10 and heightens by 3, and
        /// MinimumSize keeps it at 900x700 or more.
        /// </summary>
        private void resizePictureBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (resizeForm)
            {
                this.Width += e.X - tempMouseX;
                this.Height += e.Y - tempMouseY;
            }
        }

        private void resizePictureBox_MouseUp(object sender, MouseEventArgs e)
        {
            resizeForm = false;
            Cursor.Current = defaultCursor;
        }

        private void maximizePictureBox_Click(object sender, EventArgs e)
        {
            SwitchMaximized();
        }

        /// <summary>
        /// Toggles between maximized and normal, from both the button and a double-click on the
        /// form.
        /// </summary>
        private void SwitchMaximized()
        {
            if (this.WindowState == FormWindowState.Maximized)
            {
                this.WindowState = FormWindowState.Normal;
            }
            else
            {
                this.WindowState = FormWindowState.Maximized;
            }
        }

        private void helpPictureBox_Click(object sender, EventArgs e)
        {
            ShowAbout();
        }

        private void SwatToolsForm_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            SwitchMaximized();
        }

        /// <summary>
        /// Toggles between minimized and normal.
        /// </summary>
        private void minimizePictureBox_Click(object sender, EventArgs e)
        {
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.WindowState = FormWindowState.Normal;
            }
            else
            {
                this.WindowState = FormWindowState.Minimized;
            }
        }

        private void searchPictureBox_Click(object sender, EventArgs e)
        {
            SearchTests(searchTextBox.Text);
        }

        /// <summary>
        /// Swaps the run button image on hover and back on leave, like the other title buttons
        /// below.
        /// </summary>
        private void runPictureBox_MouseEnter(object sender, EventArgs e)
        {
            runPictureBox.BackgroundImage = global::SMPDiag.Properties.Resources.button1;
        }

        private void runPictureBox_MouseLeave(object sender, EventArgs e)
        {
            runPictureBox.BackgroundImage = global::SMPDiag.Properties.Resources.buttonhover;
        }

        private void runPictureBox_Click(object sender, EventArgs e)
        {
            forceRefresh();
        }

        private void closePictureBox_MouseEnter(object sender, EventArgs e)
        {
            closePictureBox.Image = global::SMPDiag.Properties.Resources.X_Glow;
        }

        private void closePictureBox_MouseLeave(object sender, EventArgs e)
        {
            closePictureBox.Image = global::SMPDiag.Properties.Resources.X_Default;
        }

        private void maximizePictureBox_MouseEnter(object sender, EventArgs e)
        {
            maximizePictureBox.Image = global::SMPDiag.Properties.Resources.Max_Glow;
        }

        private void maximizePictureBox_MouseLeave(object sender, EventArgs e)
        {
            maximizePictureBox.Image = global::SMPDiag.Properties.Resources.max_Default;
        }

        private void minimizePictureBox_MouseEnter(object sender, EventArgs e)
        {
            minimizePictureBox.Image = global::SMPDiag.Properties.Resources.Min_Glow;
        }

        private void minimizePictureBox_MouseLeave(object sender, EventArgs e)
        {
            minimizePictureBox.Image = global::SMPDiag.Properties.Resources.min_Default;
        }

        private void helpPictureBox_MouseEnter(object sender, EventArgs e)
        {
            helpPictureBox.Image = global::SMPDiag.Properties.Resources.Question_Glow;
        }

        private void helpPictureBox_MouseLeave(object sender, EventArgs e)
        {
            helpPictureBox.Image = global::SMPDiag.Properties.Resources.Question_Default;
        }

        private void exportPictureBox_Click(object sender, EventArgs e)
        {
            ExportResults();
        }

        private void exportPictureBox_MouseEnter(object sender, EventArgs e)
        {
            exportPictureBox.Image = global::SMPDiag.Properties.Resources.Save_Glow;
        }

        private void exportPictureBox_MouseLeave(object sender, EventArgs e)
        {
            exportPictureBox.Image = global::SMPDiag.Properties.Resources.Save_Button_Default;
        }

        /// <summary>
        /// Enter and F5 force a full refresh, F1 shows the about box, F2 opens database settings
        /// and Ctrl+S exports. Handled keys return true so focused controls do not also receive
        /// them, which means Enter in the search box also starts a refresh.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            Boolean returnValue = false;
            switch (keyData)
            {
                case Keys.Return:
                case Keys.F5:
                    forceRefresh();
                    returnValue = true;
                    break;
                case Keys.F1:
                    ShowAbout();
                    returnValue = true;
                    break;
                case Keys.F2:
                    databaseSettings.ShowDialog();
                    returnValue = true;
                    break;
                case Keys.Control | Keys.S:
                    ExportResults();
                    returnValue = true;
                    break;
                default:
                    returnValue = base.ProcessCmdKey(ref msg, keyData);
                    break;
            }
 
            return (returnValue);
        }

        private void allCategoriesButton_Click(object sender, EventArgs e)
        {
            ChangeAllCategories(true);
        }

        private void noneCategoriesButton_Click(object sender, EventArgs e)
        {
            ChangeAllCategories(false);
        }

        /// <summary>
        /// Sets every checkbox directly inside the categories panel. Each change raises
        /// CheckedChanged, so the next run is a full one.
        /// </summary>
        private void ChangeAllCategories(Boolean enabled)
        {
            foreach (Control control in categoriesflowLayoutPanel.Controls)
            {
                if (control is CheckBox)
                {
                    ((CheckBox)control).Checked = enabled;
                }
            }
         }

        /// <summary>
        /// Opens the same database settings dialog as F2.
        /// </summary>
        private void SQLPictureBox_Click(object sender, EventArgs e)
        {
            databaseSettings.ShowDialog();
        }

    }
}
