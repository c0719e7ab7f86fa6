// Stand-in for the LanmeLio UI kit (namespace LanmeLio.Kit), which is not in this repository and
// can't be had: a small working replacement written from its callers. The "more tools" card: a
// short text and a button that opens the site's apps page.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    public sealed class ToolsCard : CardBase
    {
        private const string Intro = "Other small apps for checking a PC are on lanmelio.com.";
        private readonly FlatButton button;

        public ToolsCard(Theme t, IWin32Window owner) : base(t)
        {
            Title = "More tools";
            Span = 6;
            button = new FlatButton(t, "All apps", "\uE71D", ButtonKind.Secondary, () => Links.Open(owner, AppInfo.SiteUrl("/apps")));
            Controls.Add(button);
        }

        public override int MeasureHeight(int width) { return Walk(width, null, false); }

        protected override void PaintContent(Graphics g) { Walk(Width, g, false); }

        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Walk(Width, null, true); }

        /// <summary>Measures (g null), paints (g set) or places the button (place); returns the height.</summary>
        private int Walk(int width, Graphics g, bool place)
        {
            int w = Math.Max(T.S(80), width - Pad * 2), y = Pad + TitleHeight;
            int th = Ui.WrappedHeight(Intro, T.Body, w);
            if (g != null) Ui.Wrapped(g, Intro, T.Body, Palette.Muted, new Rectangle(Pad, y, w, th));
            y += th + T.S(14);
            if (place) button.Bounds = new Rectangle(Pad, y, Math.Min(button.PreferredWidth, w), button.Height);
            return y + button.Height + Pad;
        }
    }
}
