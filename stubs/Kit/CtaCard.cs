// Stand-in for the LanmeLio UI kit (namespace LanmeLio.Kit), which is not in this repository and
// can't be had: a small working replacement written from its callers. A call-to-action card: a
// stripe in the accent colour, a heading, a text and one primary button.
using System;
using System.Drawing;

namespace LanmeLio.Kit
{
    public sealed class CtaCard : CardBase
    {
        private readonly FlatButton button;
        private string heading, text;
        private Color accent = Palette.Of(Tone.Info);

        public CtaCard(Theme t) : base(t)
        {
            Span = 6;
            // The button runs whatever PrimaryAction holds when it is clicked.
            button = new FlatButton(t, "", null, ButtonKind.Primary, () => { if (PrimaryAction != null) PrimaryAction(); });
            Controls.Add(button);
        }

        public Color Accent { get { return accent; } set { accent = value; Invalidate(); } }

        public Action PrimaryAction { get; set; }

        public void Set(string title, string text, string actionText, Action action)
        {
            heading = title;
            this.text = text;
            button.Text = actionText;
            Walk(Width, null, true);
            Invalidate();
        }

        public override int MeasureHeight(int width) { return Walk(width, null, false); }

        protected override void PaintContent(Graphics g) { Walk(Width, g, false); }

        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Walk(Width, null, true); }

        /// <summary>Measures (g null), paints (g set) or places the button (place); returns the height.</summary>
        private int Walk(int width, Graphics g, bool place)
        {
            int x = Pad + T.S(16), w = Math.Max(T.S(80), width - x - Pad), y = Pad + TitleHeight;
            int hh = Ui.WrappedHeight(heading, T.Heading, w), th = Ui.WrappedHeight(text, T.Body, w);
            if (g != null)
            {
                Ui.Wrapped(g, heading, T.Heading, Palette.Text, new Rectangle(x, y, w, hh));
                Ui.Wrapped(g, text, T.Body, Palette.Muted, new Rectangle(x, y + hh + T.S(6), w, th));
            }
            y += hh + T.S(6) + th + T.S(14);
            if (place) button.Bounds = new Rectangle(x, y, Math.Min(button.PreferredWidth, w), button.Height);
            y += button.Height;
            if (g != null) Ui.Fill(g, accent, new RectangleF(Pad, Pad + TitleHeight, T.F(4), y - Pad - TitleHeight), T.F(2));
            return y + Pad;
        }
    }
}
