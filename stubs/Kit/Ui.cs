// Stand-in for the LanmeLio UI kit (namespace LanmeLio.Kit), which is not in this repository and
// can't be had: a small working replacement written from its callers. Text measuring and the
// drawing helpers that the cards share, and text formatting.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;

namespace LanmeLio.Kit
{
    public static class Ui
    {
        private static readonly Graphics Measurer = Graphics.FromImage(new Bitmap(1, 1));
        private static readonly object MeasureLock = new object();

        private static StringFormat Format(bool wrap)
        {
            var f = new StringFormat(StringFormat.GenericTypographic);
            f.FormatFlags = (f.FormatFlags | StringFormatFlags.MeasureTrailingSpaces) & ~StringFormatFlags.NoClip;
            if (!wrap) { f.FormatFlags |= StringFormatFlags.NoWrap; f.Trimming = StringTrimming.EllipsisCharacter; }
            else f.Trimming = StringTrimming.Word;
            return f;
        }

        /// <summary>The size of one line of text.</summary>
        public static Size Measure(string text, Font font)
        {
            lock (MeasureLock)
                using (var f = Format(false))
                {
                    var s = Measurer.MeasureString(string.IsNullOrEmpty(text) ? "Ag" : text, font, int.MaxValue, f);
                    int height = (int)Math.Ceiling(font.GetHeight(Measurer));
                    return new Size(string.IsNullOrEmpty(text) ? 0 : (int)Math.Ceiling(s.Width) + 1, Math.Max(height, (int)Math.Ceiling(s.Height)));
                }
        }

        /// <summary>The height of text wrapped to width; 0 for no text.</summary>
        public static int WrappedHeight(string text, Font font, int width)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            lock (MeasureLock)
                using (var f = Format(true))
                    return (int)Math.Ceiling(Measurer.MeasureString(text, font, Math.Max(1, width), f).Height) + 2;
        }

        public static void Wrapped(Graphics g, string text, Font font, Color color, Rectangle r)
        {
            if (string.IsNullOrEmpty(text)) return;
            Prepare(g);
            using (var b = new SolidBrush(color))
            using (var f = Format(true))
                g.DrawString(text, font, b, new RectangleF(r.X, r.Y, r.Width, r.Height + 2), f);
        }

        /// <summary>One line of text, cut with an ellipsis where it is wider than width.</summary>
        public static void TextFit(Graphics g, string text, Font font, Color color, int x, int y, int width)
        {
            if (string.IsNullOrEmpty(text) || width <= 0) return;
            // Cut here rather than by StringTrimming, which not every GDI+ honours.
            if (Measure(text, font).Width > width)
            {
                string whole = text;
                Func<int, string> cut = n => whole.Substring(0, n).TrimEnd() + "…";
                int lo = 0, hi = whole.Length - 1;
                while (lo < hi)
                {
                    int mid = (lo + hi + 1) / 2;
                    if (Measure(cut(mid), font).Width <= width) lo = mid; else hi = mid - 1;
                }
                text = cut(lo);
            }
            Prepare(g);
            using (var b = new SolidBrush(color))
            using (var f = Format(false))
                g.DrawString(text, font, b, new RectangleF(x, y, width, Measure(text, font).Height + 2), f);
        }

        public static int ChipHeight(Theme t) { return Measure("Ag", t.Small).Height + t.S(6); }
        public static int ChipWidth(Theme t, string text) { return Measure(text, t.Small).Width + t.S(16); }

        /// <summary>A rounded label in the tone's tint; returns its width.</summary>
        public static int Chip(Graphics g, Theme t, string text, Tone tone, int x, int y)
        {
            int w = ChipWidth(t, text), h = ChipHeight(t);
            Fill(g, Palette.Line(tone), new RectangleF(x, y, w, h), h / 2f);
            TextFit(g, text, t.Small, Palette.Ink(tone), x + t.S(8), y + t.S(3), w - t.S(14));
            return w;
        }

        /// <summary>A disk in the tone's colour with a white mark: a tick, a cross, or an exclamation mark.</summary>
        public static void StatusIcon(Graphics g, Tone tone, RectangleF r)
        {
            Prepare(g);
            using (var b = new SolidBrush(Palette.Of(tone))) g.FillEllipse(b, r);
            float w = r.Width, x = r.X, y = r.Y;
            using (var p = new Pen(Color.White, Math.Max(2f, w / 11f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                if (tone == Tone.Good)
                    g.DrawLines(p, new[] { new PointF(x + w * .28f, y + w * .52f), new PointF(x + w * .44f, y + w * .67f), new PointF(x + w * .73f, y + w * .36f) });
                else if (tone == Tone.Bad)
                {
                    g.DrawLine(p, x + w * .34f, y + w * .34f, x + w * .66f, y + w * .66f);
                    g.DrawLine(p, x + w * .66f, y + w * .34f, x + w * .34f, y + w * .66f);
                }
                else
                {
                    bool info = tone == Tone.Info || tone == Tone.Neutral;
                    g.DrawLine(p, x + w / 2, y + w * (info ? .46f : .27f), x + w / 2, y + w * (info ? .72f : .56f));
                    float d = p.Width * 1.1f, cy = y + w * (info ? .30f : .71f);
                    using (var b = new SolidBrush(Color.White)) g.FillEllipse(b, x + w / 2 - d / 2, cy - d / 2, d, d);
                }
            }
        }

        /// <summary>A filled rectangle with rounded corners.</summary>
        public static void Fill(Graphics g, Color color, RectangleF r, float radius)
        {
            if (r.Width <= 0 || r.Height <= 0) return;
            Prepare(g);
            using (var b = new SolidBrush(color))
            {
                if (radius < 0.5f) { g.FillRectangle(b, r); return; }
                using (var path = Rounded(r, radius)) g.FillPath(b, path);
            }
        }

        internal static GraphicsPath Rounded(RectangleF r, float radius)
        {
            float d = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
            var p = new GraphicsPath();
            p.AddArc(r.X, r.Y, d, d, 180, 90);
            p.AddArc(r.Right - d, r.Y, d, d, 270, 90);
            p.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
            p.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
            p.CloseFigure();
            return p;
        }

        /// <summary>A glyph of the theme's glyph font; where the font isn't installed the space stays blank.</summary>
        internal static void Glyph(Graphics g, Theme t, string glyph, Color color, float x, float y, float size)
        {
            if (string.IsNullOrEmpty(glyph) || t.Glyphs == null) return;
            Prepare(g);
            using (var font = new Font(t.Glyphs.FontFamily, size, GraphicsUnit.Pixel))
            using (var b = new SolidBrush(color))
            using (var f = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(glyph, font, b, new RectangleF(x, y, size, size), f);
        }

        internal static void Prepare(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        }
    }

    public static class Fmt
    {
        /// <summary>The text cut to max characters with an ellipsis.</summary>
        public static string Short(string text, int max)
        {
            if (text == null || text.Length <= max) return text;
            return text.Substring(0, Math.Max(0, max - 1)).TrimEnd() + "…";
        }

        /// <summary>"1 sign", "3 signs".</summary>
        public static string Plural(long n, string one, string many)
        {
            return n.ToString(CultureInfo.InvariantCulture) + " " + (n == 1 ? one : many);
        }
    }
}
