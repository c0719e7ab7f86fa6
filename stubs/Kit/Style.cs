// Stand-in for the LanmeLio UI kit (namespace LanmeLio.Kit), which is not in this repository and
// can't be had: a small working replacement written from its callers. Tones, colours and the
// DPI-scaled theme that every card paints with.
using System;
using System.Drawing;
using System.Linq;

namespace LanmeLio.Kit
{
    public enum Tone { Neutral, Info, Good, Warn, Bad }

    public static class Palette
    {
        public static readonly Color Indigo = Color.FromArgb(79, 70, 229);
        public static readonly Color Red = Color.FromArgb(220, 38, 38);
        public static readonly Color Text = Color.FromArgb(15, 23, 42);
        public static readonly Color Muted = Color.FromArgb(100, 116, 139);
        public static readonly Color Track = Color.FromArgb(226, 232, 240);
        internal static readonly Color Page = Color.FromArgb(241, 245, 249);
        internal static readonly Color Card = Color.White;
        internal static readonly Color Border = Color.FromArgb(218, 225, 234);

        /// <summary>The tone's full colour: icons, bars, stripes.</summary>
        public static Color Of(Tone t)
        {
            switch (t)
            {
                case Tone.Info: return Color.FromArgb(37, 99, 235);
                case Tone.Good: return Color.FromArgb(22, 163, 74);
                case Tone.Warn: return Color.FromArgb(217, 119, 6);
                case Tone.Bad: return Red;
                default: return Muted;
            }
        }

        /// <summary>The tone's dark colour, for text.</summary>
        public static Color Ink(Tone t)
        {
            switch (t)
            {
                case Tone.Info: return Color.FromArgb(30, 64, 175);
                case Tone.Good: return Color.FromArgb(21, 101, 52);
                case Tone.Warn: return Color.FromArgb(146, 64, 14);
                case Tone.Bad: return Color.FromArgb(153, 27, 27);
                default: return Color.FromArgb(51, 65, 85);
            }
        }

        /// <summary>The tone's light tint, for chips and filled lines.</summary>
        public static Color Line(Tone t)
        {
            switch (t)
            {
                case Tone.Info: return Color.FromArgb(219, 234, 254);
                case Tone.Good: return Color.FromArgb(220, 252, 231);
                case Tone.Warn: return Color.FromArgb(254, 239, 190);
                case Tone.Bad: return Color.FromArgb(254, 226, 226);
                default: return Color.FromArgb(236, 240, 245);
            }
        }
    }

    /// <summary>Pixel sizes scaled to the screen's DPI, and the fonts.</summary>
    public sealed class Theme
    {
        private readonly float scale;

        public Theme(float scale)
        {
            this.scale = scale <= 0 ? 1 : scale;
            string face = Installed("Segoe UI") ? "Segoe UI" : FontFamily.GenericSansSerif.Name;
            Big = new Font(face, 15f, FontStyle.Bold);
            Heading = new Font(face, 10.5f, FontStyle.Bold);
            Body = new Font(face, 9.5f);
            Small = new Font(face, 8.5f);
            SmallBold = new Font(face, 8.5f, FontStyle.Bold);
            Glyphs = Installed("Segoe MDL2 Assets") ? new Font("Segoe MDL2 Assets", 10f) : null;
        }

        public Font Big { get; private set; }
        public Font Body { get; private set; }
        public Font Small { get; private set; }
        public Font SmallBold { get; private set; }
        /// <summary>Card titles.</summary>
        internal Font Heading { get; private set; }
        /// <summary>The glyph font, or null where it isn't installed (glyphs then leave a blank space).</summary>
        internal Font Glyphs { get; private set; }

        public int S(int px) { return (int)Math.Round(px * scale); }
        public float F(float px) { return px * scale; }

        private static bool Installed(string name)
        {
            return FontFamily.Families.Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
