// Stand-in for the LanmeLio UI kit (namespace LanmeLio.Kit), which is not in this repository and
// can't be had: a small working replacement written from its callers. A card that lists items,
// each with its tone, glyph, title, detail, value, chips and an optional action button.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>One entry of an ItemsCard.</summary>
    public sealed class Item
    {
        private readonly List<KeyValuePair<string, Tone>> chips = new List<KeyValuePair<string, Tone>>();

        public Item(Tone tone, string title, string detail)
        {
            ItemTone = tone;
            Title = title;
            Detail = detail;
        }

        public string Glyph { get; set; }
        /// <summary>Shown at the right: a chip in the item's tone, or plain text when PlainValue.</summary>
        public string Value { get; set; }
        public bool PlainValue { get; set; }

        internal Tone ItemTone { get; private set; }
        internal string Title { get; private set; }
        internal string Detail { get; private set; }
        internal List<KeyValuePair<string, Tone>> Chips { get { return chips; } }
        internal string ActionText { get; private set; }
        internal string ActionGlyph { get; private set; }
        internal Action Action { get; private set; }

        public void Chip(string text, Tone tone) { chips.Add(new KeyValuePair<string, Tone>(text, tone)); }

        /// <summary>Gives the item a button on the card; returns the same item.</summary>
        public Item WithAction(string text, string glyph, Action action)
        {
            ActionText = text;
            ActionGlyph = glyph;
            Action = action;
            return this;
        }
    }

    public sealed class ItemsCard : CardBase
    {
        private readonly List<Item> items = new List<Item>();
        // One entry per item, null where the item has no action.
        private readonly List<FlatButton> buttons = new List<FlatButton>();
        private readonly Font bold;

        public ItemsCard(Theme t, string title) : base(t)
        {
            Title = title;
            bold = new Font(t.Body, FontStyle.Bold);
        }

        /// <summary>Shown when the card has no items.</summary>
        public string EmptyText { get; set; }

        public void SetItems(IEnumerable<Item> newItems)
        {
            // An item's action may call SetItems itself, so its old button is disposed after the click.
            foreach (var b in buttons)
            {
                if (b == null) continue;
                Controls.Remove(b);
                if (IsHandleCreated) BeginInvoke((Action)b.Dispose);
                else b.Dispose();
            }
            buttons.Clear();
            items.Clear();
            if (newItems != null) items.AddRange(newItems);
            foreach (var it in items)
            {
                var b = it.ActionText == null ? null : new FlatButton(T, it.ActionText, it.ActionGlyph, ButtonKind.Secondary, it.Action);
                buttons.Add(b);
                if (b != null) Controls.Add(b);
            }
            Walk(Width, null, true);
            Invalidate();
        }

        public override int MeasureHeight(int width) { return Walk(width, null, false); }

        protected override void PaintContent(Graphics g) { Walk(Width, g, false); }

        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Walk(Width, null, true); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) bold.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The one layout of the card: measures (g null), paints (g set) or places the buttons
        /// (place), so the height, the painting and the buttons always agree. Returns the height.
        /// </summary>
        private int Walk(int width, Graphics g, bool place)
        {
            int y = Pad + TitleHeight, right = width - Pad;
            if (items.Count == 0)
            {
                int eh = Ui.WrappedHeight(EmptyText, T.Body, Math.Max(T.S(80), right - Pad));
                if (g != null) Ui.Wrapped(g, EmptyText, T.Body, Palette.Muted, new Rectangle(Pad, y, right - Pad, eh));
                return y + eh + Pad;
            }
            int glyph = T.S(18), left = Pad + T.S(11) + glyph + T.S(11), textW = Math.Max(T.S(80), right - left);
            int line = Ui.Measure("Ag", bold).Height, chipH = Ui.ChipHeight(T);
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                if (i > 0)
                {
                    if (g != null) Ui.Fill(g, Palette.Track, new RectangleF(Pad, y + T.S(12), right - Pad, 1), 0);
                    y += T.S(25);
                }
                int top = y;

                // Title at the left, the value at the right of its first line.
                bool chip = !it.PlainValue;
                int vw = string.IsNullOrEmpty(it.Value) ? 0 : chip ? Ui.ChipWidth(T, it.Value) : Ui.Measure(it.Value, T.Body).Width;
                int vh = vw == 0 ? 0 : chip ? chipH : Ui.Measure("Ag", T.Body).Height;
                int tw = Math.Max(T.S(80), textW - (vw > 0 ? vw + T.S(12) : 0));
                int ty = y + Math.Max(0, (vh - line) / 2), th = Ui.WrappedHeight(it.Title, bold, tw);
                if (g != null)
                {
                    Ui.Glyph(g, T, it.Glyph, Palette.Of(it.ItemTone), Pad + T.S(11), ty + (line - glyph) / 2f, glyph);
                    Ui.Wrapped(g, it.Title, bold, Palette.Text, new Rectangle(left, ty, tw, th));
                    if (vw > 0 && chip) Ui.Chip(g, T, it.Value, it.ItemTone, right - vw, y);
                    else if (vw > 0) Ui.TextFit(g, it.Value, T.Body, Palette.Text, right - vw, y + Math.Max(0, (line - vh) / 2), vw);
                }
                y = Math.Max(ty + th, y + vh);

                if (!string.IsNullOrEmpty(it.Detail))
                {
                    int dh = Ui.WrappedHeight(it.Detail, T.Body, textW);
                    if (g != null) Ui.Wrapped(g, it.Detail, T.Body, Palette.Muted, new Rectangle(left, y + T.S(2), textW, dh));
                    y += T.S(2) + dh;
                }

                if (it.Chips.Count > 0)
                {
                    // A chip wraps to a new row where it doesn't fit, but never at a row's start.
                    int cx = left, cy = y + T.S(8);
                    foreach (var c in it.Chips)
                    {
                        int cw = Ui.ChipWidth(T, c.Key);
                        if (cx > left && cx + cw > left + textW) { cx = left; cy += chipH + T.S(5); }
                        if (g != null) Ui.Chip(g, T, c.Key, c.Value, cx, cy);
                        cx += cw + T.S(6);
                    }
                    y = cy + chipH;
                }

                var b = buttons[i];
                if (b != null)
                {
                    y += T.S(10);
                    if (place) b.Bounds = new Rectangle(left, y, Math.Min(b.PreferredWidth, textW), b.Height);
                    y += b.Height;
                }

                if (g != null) Ui.Fill(g, Palette.Of(it.ItemTone), new RectangleF(Pad, top, T.F(3), y - top), T.F(1.5f));
            }
            return y + Pad;
        }
    }
}
