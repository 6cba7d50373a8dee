/*
 * Static colour table for the grimoire interface. Each field is built once, when the class is
 * first used, by unpacking a 24-bit 0xRRGGBB integer through Hex into a Unity Color. Colours are
 * fully opaque unless an alpha is given.
 */
using UnityEngine;

namespace LycansMod.Grimoire
{
    internal static class Palette
    {
        /// <summary>
        /// Shifts and masks pull out one byte per channel, and dividing by 255 maps it into Unity's
        /// 0–1 range. For example, 0xFF8000 gives (1, 0.502, 0, 1). Any bits above the low 24 are
        /// discarded by the masks.
        /// </summary>
        private static Color Hex(int rgb, float a = 1f)
        {
            return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, a);
        }

        public static readonly Color Night = Hex(0x0B0E0B, 0.86f);
        public static readonly Color LeatherDark = Hex(0x26160F);
        public static readonly Color Leather = Hex(0x4B2D1B);
        public static readonly Color PageLeft = Hex(0xD2BC8D);
        public static readonly Color PageRight = Hex(0xCAB384);

        public static readonly Color PaperLight = Hex(0xDCC596);
        public static readonly Color PaperDark = Hex(0x9B7E51);
        public static readonly Color Ink = Hex(0x2A1B12);
        public static readonly Color InkSoft = Hex(0x644E38);

        public static readonly Color Red = Hex(0x74312C);
        public static readonly Color RedLight = Hex(0x9B493D);
        public static readonly Color Green = Hex(0x506F43);
        public static readonly Color GreenLight = Hex(0x789B65);
        public static readonly Color Gold = Hex(0x9D7138);
        public static readonly Color GoldLight = Hex(0xC09A61);

        public static readonly Color Blue = Hex(0x4D5D73);
        public static readonly Color Spine = Hex(0x20140C, 0.85f);
        public static readonly Color Row = Hex(0x5A3C22, 0.08f);
    }
}
