using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.AchievementsMod
{
    /// <summary>
    /// Les images des cartes : le cadre sombre (découpé en neuf) et le médaillon doré. Sans image
    /// livrée, un remplaçant vide (ModAssets).
    /// </summary>
    internal static class Art
    {
        public static Sprite ToastFrame => ModAssets.Icon(typeof(Art).Assembly, "toast_frame.png");
        public static Sprite GoldMedal => ModAssets.Icon(typeof(Art).Assembly, "gold_medal.png");
    }
}
