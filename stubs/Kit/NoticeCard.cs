// Stand-in for the LanmeLio UI kit (namespace LanmeLio.Kit), which is not in this repository and
// can't be had: a small working replacement written from its callers. A full-width notice without
// a title: a stripe in the tone's colour, the text, and an action button.
using System;
using System.Drawing;

namespace LanmeLio.Kit
{
    public sealed class NoticeCard : CardBase
    {
        private Tone tone;
        private string text;
        private FlatButton action;
        private Rectangle textBox;
        private Point actionAt;

        public NoticeCard(Theme t) : base(t) { }

        public bool HasContent { get { return text != null; } }

        /// <summary>Replaces the notice; a null text empties it, a null actionText leaves no button.</summary>
        public void Set(Tone newTone, string newText, string actionText, Action onAction)
        {
            tone = newTone;
            text = newText;
            if (action != null) { Controls.Remove(action); action.Dispose(); action = null; }
            if (!string.IsNullOrEmpty(actionText))
            {
                action = new FlatButton(T, actionText, null, ButtonKind.Secondary, onAction);
                Controls.Add(action);
            }
            Place();
            Invalidate();
        }

        private int TextLeft { get { return Pad + T.S(4) + T.S(14); } }

        /// <summary>
        /// Places the text and the button for width and returns the content's bottom. The button
        /// sits right of the text while that leaves the text 240 px, else below it. MeasureHeight,
        /// PaintContent and the button's position all come from here.
        /// </summary>
        private int Lay(int width)
        {
            int right = width - Pad, y = Pad;
            int bw = action == null ? 0 : action.Width, bh = action == null ? 0 : action.Height;
            bool beside = action == null || right - TextLeft - bw - T.S(16) >= T.S(240);
            int tw = Math.Max(T.S(80), right - TextLeft - (action != null && beside ? bw + T.S(16) : 0));
            int th = Ui.WrappedHeight(text, T.Body, tw);
            if (beside)
            {
                int h = Math.Max(th, bh);
                textBox = new Rectangle(TextLeft, y + (h - th) / 2, tw, th);
                actionAt = new Point(right - bw, y + (h - bh) / 2);
                return y + h;
            }
            textBox = new Rectangle(TextLeft, y, tw, th);
            actionAt = new Point(TextLeft, y + th + T.S(10));
            return actionAt.Y + bh;
        }

        private void Place()
        {
            Lay(Width);
            if (action != null) action.Location = actionAt;
        }

        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Place(); }

        public override int MeasureHeight(int width) { return Lay(width) + Pad; }

        protected override void PaintContent(Graphics g)
        {
            int bottom = Lay(Width);
            Ui.Fill(g, Palette.Of(tone), new RectangleF(Pad, Pad, T.S(4), bottom - Pad), T.F(2));
            Ui.Wrapped(g, text, T.Body, Palette.Text, textBox);
        }
    }
}
