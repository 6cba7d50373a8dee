using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.AchievementsMod
{
    /// <summary>Valeurs partagées entre les maçons (succès codés dans les autres mods) et
    /// ce mod — un même niveau de rareté se lit partout de la même façon.</summary>
    internal static class Rarities
    {
        /// <summary>
        /// Labels, Points and Colors are read by index (int)Rarity, so all three arrays must keep
        /// the same length and order as the Rarity values.
        /// </summary>
        public static readonly string[] Labels = { "Commun", "Rare", "Épique", "Légendaire" };
        public static readonly int[] Points = { 5, 10, 20, 50 };
        public static readonly Color[] Colors = { Hex(0x4F7F3A), Hex(0x3A6A9E), Hex(0x74469B), Hex(0xB0832A) };

        /// <summary>
        /// Unpacks 0xRRGGBB into 0..1 channels; 0x4F7F3A gives 79/255, 127/255, 58/255. Alpha stays
        /// at 1.
        /// </summary>
        private static Color Hex(int rgb) => new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);
    }
}
