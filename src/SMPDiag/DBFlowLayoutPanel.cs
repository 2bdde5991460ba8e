/*
 * Builds a FlowLayoutPanel that copies layout and appearance settings from an existing panel and
 * enables double-buffered, WM_PAINT-only painting, so it can stand in for that panel with less
 * flicker.
 */
using System.Windows.Forms;

namespace SMPDiag
{
    class DBFlowLayoutPanel : System.Windows.Forms.FlowLayoutPanel
    {
        public DBFlowLayoutPanel(FlowLayoutPanel PanelToClone)
            :base()
        {
            // Only these properties are copied; child controls, docking, margins and other
            // settings keep their defaults.
            this.Location = PanelToClone.Location;
            this.Height = PanelToClone.Height;
            this.Width = PanelToClone.Width;
            this.Anchor = PanelToClone.Anchor;
            this.FlowDirection = PanelToClone.FlowDirection;
            this.BackgroundImage = PanelToClone.BackgroundImage;
            this.BackgroundImageLayout = PanelToClone.BackgroundImageLayout;
            this.BorderStyle = PanelToClone.BorderStyle;
            this.DoubleBuffered = true;
            this.SetStyle(System.Windows.Forms.ControlStyles.AllPaintingInWmPaint, true);
            this.SetStyle(System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
            this.UpdateStyles();
        }
    }
}
