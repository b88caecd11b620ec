// Stand-in for ScottPlot.WinForms (not served here): a control that draws the served ScottPlot core's Plot.
// Only the members this program uses: Plot, Reset(), Refresh(), Menu and the ordinary Control mouse events.
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ScottPlot.WinForms
{
    public class FormsPlot : UserControl
    {
        public Plot Plot { get; private set; } = new Plot();

        /// <summary>Items of the right-click menu; empty until the program adds some.</summary>
        public List<ToolStripItem> Menu { get; } = new List<ToolStripItem>();

        public FormsPlot()
        {
            DoubleBuffered = true;
            MouseUp += (s, e) =>
            {
                if (e.Button != MouseButtons.Right || Menu.Count == 0) return;
                var strip = new ContextMenuStrip();
                strip.Items.AddRange(Menu.ToArray());
                strip.Show(this, e.Location);
            };
        }

        public void Reset() => Plot = new Plot();

        public override void Refresh()
        {
            Invalidate();
            base.Refresh();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Width < 2 || Height < 2) return;
            byte[] png = Plot.GetImageBytes(Width, Height, ImageFormat.Png);
            using (var ms = new MemoryStream(png))
            using (var image = System.Drawing.Image.FromStream(ms))
                e.Graphics.DrawImage(image, 0, 0, Width, Height);
        }

        protected override void OnResize(System.EventArgs e)
        {
            base.OnResize(e);
            Invalidate();
        }
    }
}
