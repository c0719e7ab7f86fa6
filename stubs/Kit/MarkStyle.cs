// Stand-in for the LanmeLio UI kit (namespace LanmeLio.Kit), which is not in this repository and
// can't be had: a small working replacement written from its callers. The app's mark, drawn in
// the header and as the window icon.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace LanmeLio.Kit
{
    public enum MarkGlyph { Disk }

    public sealed class MarkStyle
    {
        /// <summary>The kit's generic style, also given for a name that Parse doesn't know.</summary>
        public static readonly MarkStyle Analyzer = new MarkStyle(MarkGlyph.Disk, Palette.Indigo, Palette.Of(Tone.Info));

        private readonly MarkGlyph glyph;
        private readonly Color from, to;

        public MarkStyle(MarkGlyph glyph, Color from, Color to)
        {
            this.glyph = glyph;
            this.from = from;
            this.to = to;
        }

        /// <summary>The style a name stands for: the kit knows only "analyzer".</summary>
        public static MarkStyle Parse(string name)
        {
            return Analyzer;
        }

        /// <summary>A rounded square shaded between the two colours, with the glyph in white.</summary>
        internal void Draw(Graphics g, RectangleF r)
        {
            Ui.Prepare(g);
            using (var b = new LinearGradientBrush(r, from, to, LinearGradientMode.ForwardDiagonal))
            using (var path = Ui.Rounded(r, r.Width * .24f))
                g.FillPath(b, path);
            if (glyph == MarkGlyph.Disk)
            {
                float d = r.Width * .52f, x = r.X + (r.Width - d) / 2, y = r.Y + (r.Height - d) / 2;
                using (var p = new Pen(Color.White, Math.Max(1.5f, r.Width * .09f)))
                {
                    g.DrawEllipse(p, x, y, d, d);
                    g.DrawEllipse(p, x + d * .3f, y + d * .3f, d * .4f, d * .4f);
                }
            }
        }

        internal Icon Icon()
        {
            using (var bmp = new Bitmap(32, 32))
            {
                using (var g = Graphics.FromImage(bmp)) Draw(g, new RectangleF(1, 1, 30, 30));
                return System.Drawing.Icon.FromHandle(bmp.GetHicon());
            }
        }
    }
}
