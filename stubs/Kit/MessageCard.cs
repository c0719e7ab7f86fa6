// Stand-in for the LanmeLio UI kit (namespace LanmeLio.Kit), which is not in this repository and
// can't be had: a small working replacement written from its callers. The full-width message
// that AppWindow.ShowMessage shows: the tone's icon, a heading, a text and action buttons.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace LanmeLio.Kit
{
    public sealed class MessageCard : CardBase
    {
        private readonly Tone tone;
        private readonly string heading, text;
        private readonly List<FlatButton> buttons = new List<FlatButton>();

        internal MessageCard(Theme t, Tone tone, string title, string text) : base(t)
        {
            this.tone = tone;
            heading = title;
            this.text = text;
        }

        public void AddAction(string text, ButtonKind kind, string glyph, Action action)
        {
            var b = new FlatButton(T, text, glyph, kind, action);
            buttons.Add(b);
            Controls.Add(b);
            Walk(Width, null, true);
            Invalidate();
        }

        private int IconSize { get { return T.S(44); } }

        public override int MeasureHeight(int width) { return Walk(width, null, false); }

        protected override void PaintContent(Graphics g) { Walk(Width, g, false); }

        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Walk(Width, null, true); }

        /// <summary>Measures (g null), paints (g set) or places the buttons (place); returns the height.</summary>
        private int Walk(int width, Graphics g, bool place)
        {
            int left = Pad + IconSize + T.S(16), w = Math.Max(T.S(80), width - left - Pad), y = Pad + TitleHeight;
            int hh = Ui.WrappedHeight(heading, T.Big, w), th = Ui.WrappedHeight(text, T.Body, w);
            if (g != null)
            {
                Ui.StatusIcon(g, tone, new RectangleF(Pad, y, IconSize, IconSize));
                Ui.Wrapped(g, heading, T.Big, Palette.Ink(tone), new Rectangle(left, y, w, hh));
                Ui.Wrapped(g, text, T.Body, Palette.Text, new Rectangle(left, y + hh + T.S(6), w, th));
            }
            int bottom = y + hh + T.S(6) + th;
            // The buttons go in rows below the text; one that doesn't fit starts the next row.
            int bx = left, by = bottom + T.S(16), gap = T.S(8);
            foreach (var b in buttons)
            {
                int bw = Math.Min(b.PreferredWidth, w);
                if (bx > left && bx + bw > left + w) { bx = left; by += b.Height + gap; }
                if (place) b.Bounds = new Rectangle(bx, by, bw, b.Height);
                bx += bw + gap;
                bottom = by + b.Height;
            }
            return Math.Max(bottom, y + IconSize) + Pad;
        }
    }
}
