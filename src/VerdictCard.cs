/*
 * Renders a three-level CMOS battery verdict card: a status icon and heading, a wrapping row of
 * tone-coloured chips, a summary paragraph, a three-segment scale and an optional note. Set stores
 * the values and repaints. MeasureHeight and PaintContent lay out the same blocks with the same
 * gaps, so the reported height matches what is painted. Both use HeadBlock and ChipLines, which
 * keeps chip wrapping consistent between measuring and painting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using LanmeLio.Kit;

namespace LanmeLio.Cmos
{
    internal sealed class VerdictCard : CardBase
    {
        /// <summary>
        /// Scale labels indexed by level 0 to 2, one per segment painted below.
        /// </summary>
        private static readonly string[] Steps = { "No signs", "Watch", "Likely weak or dead" };
        private string heading, summary, note;
        private int level;
        private Tone tone;
        private readonly List<KeyValuePair<string, Tone>> chips = new List<KeyValuePair<string, Tone>>();

        public VerdictCard(Theme t) : base(t) { Title = "CMOS battery verdict"; Span = 8; }

        public void Set(int newLevel, string newHeading, string newSummary, string newNote,
                        IEnumerable<KeyValuePair<string, Tone>> newChips)
        {
            // Clamps to 0..2, so 5 becomes 2 and -1 becomes 0; tone, the highlighted segment and
            // the label index always stay in range.
            level = Math.Max(0, Math.Min(2, newLevel));
            tone = level == 0 ? Tone.Good : level == 1 ? Tone.Warn : Tone.Bad;
            heading = newHeading;
            summary = newSummary;
            note = newNote;
            chips.Clear();
            // A null chip sequence leaves the card with no chips. Otherwise the sequence is
            // enumerated here, once.
            if (newChips != null) chips.AddRange(newChips);
            Invalidate();
        }

        private int IconSize { get { return T.S(52); } }
        private int HeadLeft { get { return Pad + IconSize + T.S(16); } }

        private int ChipLines(int width)
        {
            int lines = 1, x = 0;
            foreach (var c in chips)
            {
                int w = Ui.ChipWidth(T, c.Key);
                // A chip only wraps when it is not first on its line, so a chip wider than the row
                // sits alone instead of adding empty lines.
                if (x > 0 && x + w > width) { lines++; x = 0; }
                x += w + T.S(6);
            }
            // No chips gives 0 lines, so HeadBlock adds neither the chip gap nor a row.
            return chips.Count == 0 ? 0 : lines;
        }

        private int HeadBlock(int width)
        {
            int w = Math.Max(T.S(80), width - HeadLeft - Pad);
            int text = Ui.Measure("Ag", T.Big).Height;
            int lines = ChipLines(w);
            // For example, two lines add a 6 gap, two chip heights and one 5 gap between rows, all
            // scaled.
            if (lines > 0) text += T.S(6) + lines * Ui.ChipHeight(T) + (lines - 1) * T.S(5);
            // The head block is never shorter than the icon beside it.
            return Math.Max(text, IconSize);
        }

        private int ScaleHeight { get { return T.S(10) + T.S(6) + Ui.Measure("Ag", T.Small).Height; } }

        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(T.S(80), width - Pad * 2);
            int h = Pad + TitleHeight + HeadBlock(width) + T.S(14);
            h += Ui.WrappedHeight(summary, T.Body, inner) + T.S(16);
            h += ScaleHeight + T.S(14);
            if (!string.IsNullOrEmpty(note)) h += Ui.WrappedHeight(note, T.Small, inner) + T.S(2);
            return Math.Max(T.S(240), h + Pad);
        }

        protected override void PaintContent(Graphics g)
        {
            int inner = Math.Max(T.S(80), Width - Pad * 2);
            int y = Pad + TitleHeight;

            Ui.StatusIcon(g, tone, new RectangleF(Pad, y + T.F(2), IconSize, IconSize));

            int left = HeadLeft;
            int w = Math.Max(T.S(80), Width - HeadLeft - Pad);
            Ui.TextFit(g, heading ?? "", T.Big, Palette.Ink(tone), left, y - T.S(2), w);

            int cy = y + Ui.Measure("Ag", T.Big).Height + T.S(6), cx = left;
            foreach (var c in chips)
            {
                int cw = Ui.ChipWidth(T, c.Key);
                // Uses the same wrap test as ChipLines, offset by left; changing one without the
                // other makes painted chips overflow the measured height.
                if (cx > left && cx + cw > left + w) { cx = left; cy += Ui.ChipHeight(T) + T.S(5); }
                cx += Ui.Chip(g, T, c.Key, c.Value, cx, cy) + T.S(6);
            }
            // Advances by the measured head block rather than by cy, so the summary lands where
            // MeasureHeight expects it.
            y += HeadBlock(Width) + T.S(14);

            int sh = Ui.WrappedHeight(summary, T.Body, inner);
            Ui.Wrapped(g, summary, T.Body, Palette.Text, new Rectangle(Pad, y, inner, sh));
            y += sh + T.S(16);

            // Three segments share the inner width minus two gaps; for example, inner 300 and gap
            // 6 give sw 96.
            int gap = T.S(6), sw = (inner - gap * 2) / 3;
            for (int i = 0; i < 3; i++)
            {
                Tone step = i == 0 ? Tone.Good : i == 1 ? Tone.Warn : Tone.Bad;
                var r = new RectangleF(Pad + i * (sw + gap), y, sw, T.F(10));
                // The current step is drawn in full colour, earlier steps in its line colour, and
                // later steps as plain track.
                Ui.Fill(g, i == level ? Palette.Of(step) : i < level ? Palette.Line(step) : Palette.Track, r, r.Height / 2f);
                string s = Steps[i];
                bool cur = i == level;
                // The label sits 16 below the bar top, which equals the 10 bar plus the 6 gap
                // counted in ScaleHeight.
                Ui.TextFit(g, s, cur ? T.SmallBold : T.Small, cur ? Palette.Ink(step) : Palette.Muted, (int)r.X, y + T.S(16), sw);
            }
            y += ScaleHeight + T.S(14);

            if (!string.IsNullOrEmpty(note))
            {
                int nh = Ui.WrappedHeight(note, T.Small, inner);
                Ui.Wrapped(g, note, T.Small, Palette.Muted, new Rectangle(Pad, y, inner, nh));
            }
        }
    }
}
