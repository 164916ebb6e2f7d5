// Stand-in for the DarkUI control library (not served by any package registry here):
// only the members that the Lorlarel widget and the start call. The tool window paints
// its DockText in a caption strip along its top; the controls are the plain WinForms ones.
using System.Drawing;
using System.Windows.Forms;

namespace DarkUI.Docking
{
    public enum DarkDockArea { None, Right }

    public class DarkToolWindow : UserControl
    {
        private string dockText;

        public DarkToolWindow()
        {
            Padding = new Padding(0, 25, 0, 0);
            BackColor = Color.FromArgb(60, 63, 65);
        }

        public DarkDockArea DefaultDockArea { get; set; }
        public string SerializationKey { get; set; }

        public string DockText
        {
            get { return dockText; }
            set { dockText = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.FillRectangle(Brushes.DimGray, 0, 0, Width, 25);
            TextRenderer.DrawText(e.Graphics, DockText, Font, new Point(4, 6), Color.Gainsboro);
        }
    }
}

namespace DarkUI.Controls
{
    public class DarkTextBox : TextBox { }
    public class DarkLabel : Label { }
    public class DarkButton : Button
    {
        // The caption is drawn across the whole button, whatever its padding.
        public new Padding Padding { get; set; }
    }
    public class DarkCheckBox : CheckBox { }
}
