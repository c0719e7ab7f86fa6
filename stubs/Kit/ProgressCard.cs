// Stand-in for the LanmeLio UI kit (namespace LanmeLio.Kit), which is not in this repository and
// can't be had: a small working replacement written from its callers. Work in progress: a heading,
// a detail, and a bar that fills to the fraction or, below 0, runs back and forth.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    public sealed class ProgressCard : CardBase
    {
        private readonly Timer timer = new Timer { Interval = 40 };
        private string heading, detail;
        private double fraction;
        private Tone tone;
        private float phase;
        private Rectangle headingBox, detailBox, barBox;

        public ProgressCard(Theme t, string title) : base(t)
        {
            Title = title;
            timer.Tick += delegate { phase = (phase + .02f) % 1; Invalidate(Rectangle.Inflate(barBox, 2, 2)); };
        }

        /// <summary>A fraction from 0 to 1 fills the bar that far; below 0 the bar is indeterminate.</summary>
        public void Set(string newHeading, string newDetail, double newFraction, Tone newTone)
        {
            heading = newHeading;
            detail = newDetail;
            fraction = newFraction;
            tone = newTone;
            Animate();
            Invalidate();
        }

        /// <summary>The indeterminate bar moves only while the card is on screen.</summary>
        private void Animate() { timer.Enabled = fraction < 0 && Parent != null && Visible; }

        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); Animate(); }
        protected override void OnParentChanged(EventArgs e) { base.OnParentChanged(e); Animate(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>Places every part for width and returns the content's bottom (MeasureHeight and PaintContent both use it).</summary>
        private int Lay(int width)
        {
            int inner = Math.Max(T.S(80), width - Pad * 2), y = Pad + TitleHeight;
            headingBox = new Rectangle(Pad, y, inner, Ui.WrappedHeight(heading, T.Body, inner));
            detailBox = new Rectangle(Pad, headingBox.Bottom + T.S(4), inner, Ui.WrappedHeight(detail, T.Small, inner));
            barBox = new Rectangle(Pad, detailBox.Bottom + T.S(14), inner, T.S(8));
            return barBox.Bottom;
        }

        public override int MeasureHeight(int width) { return Lay(width) + Pad; }

        protected override void PaintContent(Graphics g)
        {
            Lay(Width);
            Ui.Wrapped(g, heading, T.Body, Palette.Ink(tone), headingBox);
            Ui.Wrapped(g, detail, T.Small, Palette.Muted, detailBox);
            float r = barBox.Height / 2f, w = barBox.Width;
            Ui.Fill(g, Palette.Track, barBox, r);
            float from = 0, to = (float)Math.Min(1, fraction) * w;
            if (fraction < 0)
            {
                // A segment a third of the bar wide slides in from the left and out at the right.
                from = Math.Max(0, (phase * 1.34f - .34f) * w);
                to = Math.Min(w, (phase * 1.34f) * w);
            }
            Ui.Fill(g, Palette.Of(tone), new RectangleF(barBox.X + from, barBox.Y, to - from, barBox.Height), r);
        }
    }
}
