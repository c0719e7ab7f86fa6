// Stand-in for the LanmeLio UI kit (namespace LanmeLio.Kit), which is not in this repository and
// can't be had: a small working replacement written from its callers. A score: a ring filled to
// the percent in the tone's colour, the big value with its unit beside it, and a note below.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace LanmeLio.Kit
{
    public sealed class ScoreCard : CardBase
    {
        private double? percent;
        private string value, unit, note;
        private Tone tone;
        private Rectangle ring, valueBox, unitBox, noteBox;

        public ScoreCard(Theme t, string title) : base(t) { Title = title; }

        /// <summary>A null percent leaves the ring an empty track.</summary>
        public void Set(double? newPercent, string newValue, string newUnit, Tone newTone, string newNote)
        {
            percent = newPercent;
            value = newValue;
            unit = newUnit;
            tone = newTone;
            note = newNote;
            Invalidate();
        }

        /// <summary>Places every part for width and returns the content's bottom (MeasureHeight and PaintContent both use it).</summary>
        private int Lay(int width)
        {
            int inner = Math.Max(T.S(80), width - Pad * 2), size = T.S(84), y = Pad + TitleHeight;
            int left = Pad + size + T.S(18), tw = Math.Max(T.S(60), width - Pad - left);
            int vh = Ui.Measure("Ag", T.Big).Height, uh = Ui.WrappedHeight(unit, T.Body, tw);
            int block = Math.Max(size, vh + uh);
            ring = new Rectangle(Pad, y + (block - size) / 2, size, size);
            valueBox = new Rectangle(left, y + (block - vh - uh) / 2, tw, vh);
            unitBox = new Rectangle(left, valueBox.Bottom, tw, uh);
            y += block;
            noteBox = new Rectangle(Pad, y + T.S(14), inner, Ui.WrappedHeight(note, T.Small, inner));
            return noteBox.Bottom;
        }

        public override int MeasureHeight(int width) { return Lay(width) + Pad; }

        protected override void PaintContent(Graphics g)
        {
            Lay(Width);
            Ui.Prepare(g);
            float pen = T.F(9);
            var arc = new RectangleF(ring.X + pen / 2, ring.Y + pen / 2, ring.Width - pen, ring.Height - pen);
            using (var p = new Pen(Palette.Track, pen)) g.DrawEllipse(p, arc);
            double share = Math.Max(0, Math.Min(100, percent ?? 0)) / 100;
            if (share > 0)
                using (var p = new Pen(Palette.Of(tone), pen) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(p, arc, -90, (float)(share * 360));
            Ui.TextFit(g, value, T.Big, Palette.Ink(tone), valueBox.X, valueBox.Y, valueBox.Width);
            Ui.Wrapped(g, unit, T.Body, Palette.Muted, unitBox);
            Ui.Wrapped(g, note, T.Small, Palette.Muted, noteBox);
        }
    }
}
