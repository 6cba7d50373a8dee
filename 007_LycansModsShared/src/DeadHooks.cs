using System;

namespace LycansMods.Shared
{
    /// <summary>
    /// Réglages des morts partagés entre mods : la voix des vivants (mod de voix des morts),
    /// et qui affiche l'encart des morts (le menu de l'au-delà, quand il est chargé).
    /// </summary>
    public static class DeadHooks
    {
        private const string HearingKey = "lycans.dead.voice.hearing";
        private const string ToggleKey = "lycans.dead.voice.toggle";
        private const string VoiceKeyKey = "lycans.dead.voice.key";
        private const string AfterlifeHudKey = "lycans.dead.afterlifeHud";

        /// <summary>
        /// Vrai quand le menu de l'au-delà affiche lui-même les encarts des morts ; les autres mods
        /// n'affichent alors pas le leur. Faux sans menu publié.
        /// </summary>
        public static bool AfterlifeOwnsHud
        {
            get
            {
                Func<bool> f = AppDomain.CurrentDomain.GetData(AfterlifeHudKey) as Func<bool>;
                return f != null && f();
            }
        }

        /// <summary>
        /// Publie la voix des vivants : l'état (entendus ou non), l'action qui bascule, le nom de
        /// la touche, pour qu'un autre écran montre et bascule le même réglage.
        /// </summary>
        public static void PublishVoice(Func<bool> hearing, Action toggle, Func<string> key)
        {
            AppDomain.CurrentDomain.SetData(HearingKey, hearing);
            AppDomain.CurrentDomain.SetData(ToggleKey, toggle);
            AppDomain.CurrentDomain.SetData(VoiceKeyKey, key);
        }
    }
}
