// Stand-in for the LanmeLio UI kit (namespace LanmeLio.Kit), which is not in this repository and
// can't be had: a small working replacement written from its callers. One figure: the big value
// and its unit, a chip, a bar when Fraction is set, and a note.
using System;
using System.Drawing;

namespace LanmeLio.Kit
{
    public sealed class StatCard : CardBase
    {
        private string value, unit, note, chipText;
        private double? fraction;
        private Tone tone;
        private Rectangle valueBox, unitBox, chipBox, barBox, noteBox;

        public StatCard(Theme t, string title) : base(t) { Title = title; Span = 3; }

        /// <summary>The chip in the card's tone; none when null.</summary>
        public string ChipText { get { return chipText; } set { chipText = value; Invalidate(); } }

        /// <summary>0 to 1: a bar filled that far in the card's tone; none when null.</summary>
        public double? Fraction { get { return fraction; } set { fraction = value; Invalidate(); } }

        public void Set(string newValue, string newUnit, string newNote, Tone newTone)
        {
            value = newValue;
            unit = newUnit;
            note = newNote;
            tone = newTone;
            Invalidate();
        }

        /// <summary>
        /// Places every part for width and returns the content's bottom (MeasureHeight and
        /// PaintContent both use it). The chip ends the value's line where it fits there, else it
        /// takes the next line.
        /// </summary>
        private int Lay(int width)
        {
            int inner = Math.Max(T.S(80), width - Pad * 2), right = Pad + inner, y = Pad + TitleHeight;
            int vh = Ui.Measure("Ag", T.Big).Height, uh = Ui.Measure("Ag", T.Body).Height;
            valueBox = new Rectangle(Pad, y, Math.Min(inner, Ui.Measure(value, T.Big).Width), vh);
            int ux = valueBox.Right + T.S(6), uw = string.IsNullOrEmpty(unit) ? 0 : Ui.Measure(unit, T.Body).Width;
            unitBox = new Rectangle(ux, y + vh - uh - T.S(3), Math.Max(0, Math.Min(uw, right - ux)), uh);
            y += vh;
            chipBox = Rectangle.Empty;
            if (!string.IsNullOrEmpty(chipText))
            {
                int cw = Ui.ChipWidth(T, chipText), ch = Ui.ChipHeight(T);
                if (ux + uw + T.S(10) + cw <= right) chipBox = new Rectangle(right - cw, y - vh + (vh - ch) / 2, cw, ch);
                else { chipBox = new Rectangle(Pad, y + T.S(6), cw, ch); y = chipBox.Bottom; }
            }
            if (fraction != null)
            {
                barBox = new Rectangle(Pad, y + T.S(10), inner, T.S(8));
                y = barBox.Bottom;
            }
            noteBox = new Rectangle(Pad, y + T.S(10), inner, Ui.WrappedHeight(note, T.Small, inner));
            return noteBox.Bottom;
        }

        public override int MeasureHeight(int width) { return Lay(width) + Pad; }

        protected override void PaintContent(Graphics g)
        {
            Lay(Width);
            Ui.TextFit(g, value, T.Big, Palette.Ink(tone), valueBox.X, valueBox.Y, valueBox.Width);
            Ui.TextFit(g, unit, T.Body, Palette.Muted, unitBox.X, unitBox.Y, unitBox.Width);
            if (!chipBox.IsEmpty) Ui.Chip(g, T, chipText, tone, chipBox.X, chipBox.Y);
            if (fraction != null)
            {
                float r = barBox.Height / 2f, share = (float)Math.Max(0, Math.Min(1, fraction.Value));
                Ui.Fill(g, Palette.Track, barBox, r);
                Ui.Fill(g, Palette.Of(tone), new RectangleF(barBox.X, barBox.Y, barBox.Width * share, barBox.Height), r);
            }
            Ui.Wrapped(g, note, T.Small, Palette.Muted, noteBox);
        }
    }
}
