/*
 * Shows a small, always-on-top progress window with one status line and a Cancel button. Callers
 * change the line through SetStatusText. A Cancel click is passed to the static
 * SwatToolsForm.CancelTest and does not close the window here.
 */
using System;
using System.Windows.Forms;

namespace SMPDiag
{
	public class LoadingDialog : Form
	{
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Label statusLabel;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void cancelButton_Click(object sender, EventArgs e)
		{
			SwatToolsForm.CancelTest();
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
			this.cancelButton = new System.Windows.Forms.Button();
			this.statusLabel = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// cancelButton
			// 
			this.cancelButton.Location = new System.Drawing.Point(94, 42);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 0;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.UseVisualStyleBackColor = true;
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// statusLabel
			// 
			this.statusLabel.AutoSize = true;
			this.statusLabel.Location = new System.Drawing.Point(12, 17);
			this.statusLabel.Name = "statusLabel";
			this.statusLabel.Size = new System.Drawing.Size(116, 13);
			this.statusLabel.TabIndex = 1;
			this.statusLabel.Text = "Running summary tests";
			// 
			// LoadingDialog
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(264, 77);
			this.Controls.Add(this.statusLabel);
			this.Controls.Add(this.cancelButton);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "LoadingDialog";
			this.ShowIcon = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Test Progress Dialog";
			this.TopMost = true;
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		public LoadingDialog()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Works only after the constructor has run InitializeComponent, which creates statusLabel.
		/// </summary>
		internal void SetStatusText(string newStatus)
		{
			this.statusLabel.Text = newStatus;
		}
	}
}
