// Stand-in for the LanmeLio UI kit (namespace LanmeLio.Kit), which is not in this repository and
// can't be had: a small working replacement written from its callers. A bar chart: for each label
// a group of bars, one a series in its colour, over a Y axis with ticks, and a legend.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;

namespace LanmeLio.Kit
{
    public enum ChartKind { Bars }

    public sealed class ChartSeries
    {
        public ChartSeries(string name, Color color, IEnumerable<double> values)
        {
            Name = name;
            Color = color;
            Values = values.ToList();
        }

        internal string Name { get; private set; }
        internal Color Color { get; private set; }
        internal List<double> Values { get; private set; }
    }

    public sealed class ChartCard : CardBase
    {
        private const int Ticks = 4;
        private readonly List<ChartSeries> series = new List<ChartSeries>();
        private readonly List<string> labels = new List<string>();
        private readonly List<KeyValuePair<string, double>> lines = new List<KeyValuePair<string, double>>();

        public ChartCard(Theme t, string title) : base(t) { Title = title; }

        public ChartKind Kind { get; set; }
        public double YMin { get; set; }
        public double YMax { get; set; }
        /// <summary>The format of the Y axis' tick values; YUnit is written right after them.</summary>
        public string YFormat { get; set; }
        public string YUnit { get; set; }

        /// <summary>Replaces the data: each series holds one value per label.</summary>
        public void SetData(IEnumerable<ChartSeries> newSeries, IEnumerable<string> newLabels)
        {
            series.Clear();
            labels.Clear();
            series.AddRange(newSeries);
            labels.AddRange(newLabels);
            Invalidate();
        }

        /// <summary>Horizontal reference lines, each a label at a Y value; null for none.</summary>
        public void SetLines(IEnumerable<KeyValuePair<string, double>> newLines)
        {
            lines.Clear();
            if (newLines != null) lines.AddRange(newLines);
            Invalidate();
        }

        private int PlotHeight { get { return T.S(190); } }
        private double High { get { return YMax > YMin ? YMax : YMin + 1; } }
        private string Tick(int i) { return (YMin + (High - YMin) * i / Ticks).ToString(YFormat, CultureInfo.InvariantCulture) + YUnit; }

        /// <summary>
        /// The legend from (x, y) in width, its entries wrapping like words; draws it when g isn't
        /// null and returns its height, so measuring and painting share one path.
        /// </summary>
        private int Legend(Graphics g, int x, int y, int width)
        {
            int h = Ui.Measure("Ag", T.Small).Height, sw = T.S(10), cx = x, cy = y;
            foreach (var s in series)
            {
                int w = sw + T.S(6) + Ui.Measure(s.Name, T.Small).Width;
                if (cx > x && cx + w > x + width) { cx = x; cy += h + T.S(6); }
                if (g != null)
                {
                    Ui.Fill(g, s.Color, new RectangleF(cx, cy + (h - sw) / 2f, sw, sw), T.F(2));
                    Ui.TextFit(g, s.Name, T.Small, Palette.Text, cx + sw + T.S(6), cy, w - sw - T.S(6));
                }
                cx += w + T.S(18);
            }
            return series.Count == 0 ? 0 : cy - y + h;
        }

        /// <summary>The plot's rectangle for width, below the title and legend.</summary>
        private Rectangle Plot(int width)
        {
            int inner = Math.Max(T.S(120), width - Pad * 2), y = Pad + TitleHeight + Legend(null, Pad, 0, inner);
            int axis = Enumerable.Range(0, Ticks + 1).Max(i => Ui.Measure(Tick(i), T.Small).Width) + T.S(8);
            return new Rectangle(Pad + axis, y + T.S(12) + Ui.Measure("Ag", T.Small).Height / 2, inner - axis, PlotHeight);
        }

        public override int MeasureHeight(int width)
        {
            return Plot(width).Bottom + T.S(6) + Ui.Measure("Ag", T.Small).Height + Pad;
        }

        private float YOf(Rectangle plot, double v)
        {
            double share = Math.Max(0, Math.Min(1, (v - YMin) / (High - YMin)));
            return (float)(plot.Bottom - share * plot.Height);
        }

        protected override void PaintContent(Graphics g)
        {
            int inner = Math.Max(T.S(120), Width - Pad * 2), th = Ui.Measure("Ag", T.Small).Height;
            Legend(g, Pad, Pad + TitleHeight, inner);
            var plot = Plot(Width);
            Ui.Prepare(g);
            using (var grid = new Pen(Palette.Track))
            using (var axis = new Pen(Palette.Border))
                for (int i = 0; i <= Ticks; i++)
                {
                    int y = (int)YOf(plot, YMin + (High - YMin) * i / Ticks);
                    g.DrawLine(i == 0 ? axis : grid, plot.X, y, plot.Right, y);
                    string s = Tick(i);
                    int w = Ui.Measure(s, T.Small).Width;
                    Ui.TextFit(g, s, T.Small, Palette.Muted, plot.X - T.S(8) - w, y - th / 2, w);
                }

            int n = Math.Max(labels.Count, series.Count == 0 ? 0 : series.Max(s => s.Values.Count));
            if (n > 0 && series.Count > 0)
            {
                float group = plot.Width / (float)n, gap = T.F(3);
                float bar = Math.Min(T.F(18), Math.Max(T.F(2), (group * .7f - gap * (series.Count - 1)) / series.Count));
                float span = bar * series.Count + gap * (series.Count - 1);
                for (int i = 0; i < n; i++)
                {
                    float x = plot.X + i * group + (group - span) / 2;
                    foreach (var s in series)
                    {
                        if (i < s.Values.Count && s.Values[i] > YMin)
                        {
                            float top = YOf(plot, s.Values[i]);
                            Ui.Fill(g, s.Color, new RectangleF(x, top, bar, plot.Bottom - top), Math.Min(T.F(3), bar / 2));
                        }
                        x += bar + gap;
                    }
                    if (i < labels.Count)
                    {
                        int w = Math.Min((int)group, Ui.Measure(labels[i], T.Small).Width);
                        Ui.TextFit(g, labels[i], T.Small, Palette.Muted, (int)(plot.X + i * group + (group - w) / 2), plot.Bottom + T.S(6), w);
                    }
                }
            }

            using (var dash = new Pen(Palette.Muted) { DashStyle = DashStyle.Dash })
                foreach (var l in lines)
                {
                    float y = YOf(plot, l.Value);
                    g.DrawLine(dash, plot.X, y, plot.Right, y);
                    int w = Math.Min(plot.Width, Ui.Measure(l.Key, T.Small).Width);
                    Ui.TextFit(g, l.Key, T.Small, Palette.Muted, plot.Right - w, (int)y - th - T.S(2), w);
                }
        }
    }
}
