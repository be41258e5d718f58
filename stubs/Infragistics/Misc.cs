// Stand-in for Infragistics.Win.Misc (a commercial WinForms suite that no package registry serves):
// UltraLabel only, as the explorer uses it.
using System.Drawing;
using System.Windows.Forms;

namespace Infragistics.Win.Misc
{
    /// <summary>A label that applies its Appearance alignment and trimming and draws BorderStyleOuter.</summary>
    public class UltraLabel : Label
    {
        private Appearance appearance = new Appearance();

        private UIElementBorderStyle borderStyleOuter;

        public Appearance Appearance
        {
            get { return appearance; }
            set
            {
                appearance = value ?? new Appearance();
                string v = appearance.TextVAlignAsString ?? "Top";
                string h = appearance.TextHAlignAsString ?? "Left";
                ContentAlignment align;
                if (!System.Enum.TryParse(v + h, out align))
                    align = ContentAlignment.TopLeft;
                TextAlign = align;
                AutoEllipsis = appearance.TextTrimming != TextTrimming.None;
                Invalidate();
            }
        }

        public UIElementBorderStyle BorderStyleOuter
        {
            get { return borderStyleOuter; }
            set { borderStyleOuter = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Only Solid draws a border in this stub; Infragistics' UltraLabel also draws the
            // other styles, such as Inset, Raised or Dashed.
            if (borderStyleOuter == UIElementBorderStyle.Solid)
            {
                Color color = appearance.BorderColor.IsEmpty ? SystemColors.ControlDark : appearance.BorderColor;
                ControlPaint.DrawBorder(e.Graphics, ClientRectangle, color, ButtonBorderStyle.Solid);
            }
        }
    }
}
