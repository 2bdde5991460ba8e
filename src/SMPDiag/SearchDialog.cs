/*
 * Defines an empty Windows Forms dialog titled "Search" with a 459 by 134 client area; Dispose
 * frees the designer's component container, when one exists, before disposing the base form.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace SMPDiag
{
	public class SearchDialog : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components = null;

		public SearchDialog()
		{
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// SearchDialog
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(459, 134);
			this.Name = "SearchDialog";
			this.Text = "Search";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
