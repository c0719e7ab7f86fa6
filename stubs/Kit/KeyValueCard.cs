// Stand-in for the LanmeLio UI kit (namespace LanmeLio.Kit), which is not in this repository and
// can't be had: a small working replacement written from its callers. A card of named values in
// two columns; a missing value reads "unknown".
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace LanmeLio.Kit
{
    public sealed class KeyValueCard : CardBase
    {
        private readonly List<KeyValuePair<string, string>> rows = new List<KeyValuePair<string, string>>();

        public KeyValueCard(Theme t, string title) : base(t)
        {
            Title = title;
            Span = 6;
        }

        public void Clear()
        {
            rows.Clear();
            Invalidate();
        }

        public void Add(string key, string value)
        {
            rows.Add(new KeyValuePair<string, string>(key, value));
            Invalidate();
        }

        public override int MeasureHeight(int width) { return Walk(width, null); }

        protected override void PaintContent(Graphics g) { Walk(Width, g); }

        /// <summary>Measures (g null) or paints the rows; returns the height.</summary>
        private int Walk(int width, Graphics g)
        {
            int inner = Math.Max(T.S(120), width - Pad * 2), gap = T.S(16);
            // The key column is as wide as the widest key, at most two fifths of the card.
            int kw = Math.Min(inner * 2 / 5, rows.Select(r => Ui.Measure(r.Key, T.Body).Width).DefaultIfEmpty(0).Max());
            int vx = Pad + kw + gap, vw = inner - kw - gap, y = Pad + TitleHeight;
            for (int i = 0; i < rows.Count; i++)
            {
                if (i > 0)
                {
                    if (g != null) Ui.Fill(g, Palette.Track, new RectangleF(Pad, y + T.S(7), inner, 1), 0);
                    y += T.S(15);
                }
                bool known = !string.IsNullOrEmpty(rows[i].Value);
                string value = known ? rows[i].Value : "unknown";
                int kh = Ui.WrappedHeight(rows[i].Key, T.Body, kw), vh = Ui.WrappedHeight(value, T.Body, vw);
                if (g != null)
                {
                    Ui.Wrapped(g, rows[i].Key, T.Body, Palette.Muted, new Rectangle(Pad, y, kw, kh));
                    Ui.Wrapped(g, value, T.Body, known ? Palette.Text : Palette.Muted, new Rectangle(vx, y, vw, vh));
                }
                y += Math.Max(kh, vh);
            }
            return y + Pad;
        }
    }
}
