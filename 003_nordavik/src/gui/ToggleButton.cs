using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace nordavik.gui
{
    /// <summary>
    /// A CheckBox drawn as a sliding switch: a rounded track in the on or off back colour with a
    /// round knob in the on or off toggle colour, right when checked and left when not.
    /// </summary>
    public class ToggleButton : CheckBox
    {
        public Color OnBackColor { get; set; } = Color.MediumSlateBlue;
        public Color OnToggleColor { get; set; } = Color.WhiteSmoke;
        public Color OffBackColor { get; set; } = Color.Gray;
        public Color OffToggleColor { get; set; } = Color.Gainsboro;

        public ToggleButton()
        {
            MinimumSize = new Size(45, 22);
        }

        protected override void OnPaint(PaintEventArgs pevent)
        {
            Graphics g = pevent.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent != null ? Parent.BackColor : BackColor);

            int knob = Height - 5;
            using (GraphicsPath track = new GraphicsPath())
            {
                int d = Height - 1;
                track.AddArc(0, 0, d, d, 90, 180);
                track.AddArc(Width - d - 1, 0, d, d, 270, 180);
                track.CloseFigure();
                using (SolidBrush brush = new SolidBrush(Checked ? OnBackColor : OffBackColor))
                {
                    g.FillPath(brush, track);
                }
            }

            int x = Checked ? Width - knob - 3 : 2;
            using (SolidBrush brush = new SolidBrush(Checked ? OnToggleColor : OffToggleColor))
            {
                g.FillEllipse(brush, new Rectangle(x, 2, knob, knob));
            }
        }
    }
}
