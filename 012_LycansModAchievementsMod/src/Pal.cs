/*
 * Holds the mod's shared UI palette as static read-only colors, each built once from a 24-bit hex
 * value plus an optional alpha through Hex.
 */
#pragma warning disable CA1413, CS0414, CS0618, CS0649

using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;

namespace LycansMod.AchievementsMod
{
    // Colores por codigo.
    internal static class Pal
    {
        /// <summary>
        /// Each channel is one byte shifted down and scaled by 255, so 0xC79A50 gives red 199/255 ≈
        /// 0.78, green 154/255 ≈ 0.60 and blue 80/255 ≈ 0.31. Bits above 24 are masked away, and
        /// alpha is passed through unchanged.
        /// </summary>
        public static Color Hex(int rgb, float a = 1f) { return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, a); }
        /// <summary>
        /// An alpha below 1 makes a color translucent, such as Night at 0.9.
        /// </summary>
        public static readonly Color Night = Hex(0x0B0D0B, .9f), Book = Hex(0x2A1D14), BookEdge = Hex(0xB88C4C, .35f), Sidebar = Hex(0x211710);
        public static readonly Color Box = Hex(0x000000, .28f), Gold = Hex(0xC79A50), GoldLight = Hex(0xE4BD75), ParchmentLight = Hex(0xE3C99A);
        public static readonly Color Text = Hex(0xE1D1AE), TextMuted = Hex(0x93866E), Tab = Hex(0x3E2B1E, .9f), TabActive = Hex(0x71322C), Page = Hex(0xD2B884), Ink = Hex(0x2E1D10), InkSoft = Hex(0x4A321D), InkMuted = Hex(0x6E5537), InkFaint = Hex(0x4A2E16, .28f), InkRed = Hex(0x7A2A22);
        public static readonly Color Card = Hex(0xFFF4D8, .5f), CardLocked = Hex(0xF0E0BC, .32f), CardSecret = Hex(0x3C2816, .14f);
        public static readonly Color MedalGold = Hex(0xB88F50), MedalLocked = Hex(0x857C6A), MedalSecret = Hex(0x2C1E14), Seal = Hex(0x93362E), Bar = Hex(0x3C230F, .16f), BarFill = Hex(0x96392F), Wood = Hex(0x5A3D26), Button = Hex(0x33302A), ButtonRed = Hex(0x83392F);
    }
}
