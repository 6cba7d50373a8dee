using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Apparence du joueur choisie depuis un écran (le grimoire) : skin de villageois et de loup
    /// parmi ceux de <see cref="PlayerSkins"/>, couleur par le mod des couleurs.
    /// Le choix d'un skin passe par l'hôte et s'applique sur toutes les machines ; l'index du
    /// skin voyage, pas sa clé (la table est triée pareil partout).
    /// </summary>
    public static class AppearanceHooks
    {
        private const string ColorRequestKey = "lycans.appearance.colorRequest";
        private const string PreviewWolfKey = "lycans.appearance.previewWolf";
        /// <summary>
        /// Dictionary&lt;int, string[]&gt; per player index: [villager skin, wolf skin], null for
        /// the game's own look.
        /// </summary>
        private const string ChosenKey = "lycans.appearance.chosen";
        private const string InstalledKey = "lycans.appearance.installed";

        private const string SkinRequest = "appearance.skin.request";
        private const string SkinApply = "appearance.skin.apply";

        /// <summary>Vrai quand au moins un mod de skin est chargé.</summary>
        public static bool SkinsAvailable
        {
            get { return PlayerSkins.Definitions().Count > 0; }
        }

        /// <summary>Vrai quand le mod des couleurs accepte une demande de couleur.</summary>
        public static bool ColorsAvailable
        {
            get { return AppDomain.CurrentDomain.GetData(ColorRequestKey) is Action<int>; }
        }

        /// <summary>
        /// L'aperçu montre-t-il le loup ? Posé par l'aperçu du grimoire, remis à faux quand il
        /// rend le joueur.
        /// </summary>
        public static bool PreviewWolf
        {
            get { return AppDomain.CurrentDomain.GetData(PreviewWolfKey) is bool on && on; }
            set { AppDomain.CurrentDomain.SetData(PreviewWolfKey, value); }
        }

        /// <summary>Le skin porté par le joueur local pour ce côté, null pour l'apparence du jeu.</summary>
        public static string CurrentSkin(bool werewolf)
        {
            PlayerController local = PlayerController.Local;
            if (local == null) return null;
            string[] chosen;
            return Chosen().TryGetValue(local.Index, out chosen) ? chosen[werewolf ? 1 : 0] : null;
        }

        /// <summary>
        /// Choisit un skin (null = l'apparence du jeu) pour le joueur local ; la demande va à
        /// l'hôte, qui la diffuse à toutes les machines.
        /// </summary>
        public static void ChooseSkin(bool werewolf, string key)
        {
            Install();
            PlayerController local = PlayerController.Local;
            if (local == null) return;
            int index = key == null ? -1 : IndexOf(key);
            // An unknown key is dropped rather than sent as the game look.
            if (key != null && index < 0) return;
            ActionRequests.Request(SkinRequest, local, Encode(werewolf, index));
        }

        /// <summary>Demande une couleur pour le joueur local (sans effet sans mod des couleurs).</summary>
        public static void RequestColor(int color)
        {
            Action<int> request = AppDomain.CurrentDomain.GetData(ColorRequestKey) as Action<int>;
            if (request != null) request(color);
        }

        /// <summary>Publié par le mod des couleurs : l'action qui demande une couleur.</summary>
        public static void PublishColorRequest(Action<int> request)
        {
            AppDomain.CurrentDomain.SetData(ColorRequestKey, request);
        }

        /// <summary>
        /// Les deux actions réseau, enregistrées une fois ; chaque machine doit les avoir avant le
        /// premier choix diffusé.
        /// </summary>
        internal static void Install()
        {
            if (AppDomain.CurrentDomain.GetData(InstalledKey) != null) return;
            AppDomain.CurrentDomain.SetData(InstalledKey, true);
            // Host: a choice is only relayed, any player may change their own look.
            ActionRequests.Register(SkinRequest, (player, value, _) =>
            {
                if (player != null) ActionRequests.Broadcast(SkinApply, player, value, UnityEngine.Vector3.zero);
            });
            ActionRequests.Register(SkinApply, (player, value, _) =>
            {
                if (player != null) Apply(player.Index, value);
            });
        }

        private static void Apply(int playerIndex, int value)
        {
            bool werewolf = (value & 1) != 0;
            int index = (value >> 1) - 1;
            SortedDictionary<string, object[]> definitions = PlayerSkins.Definitions();
            string key = null;
            int i = 0;
            foreach (string candidate in definitions.Keys)
            {
                if (i++ == index) { key = candidate; break; }
            }
            // An index this machine does not know (a skin mod missing here) shows the game look.
            if (key != null && (bool)definitions[key][1] != werewolf) return;

            Dictionary<int, string[]> chosen = Chosen();
            string[] slots;
            if (!chosen.TryGetValue(playerIndex, out slots)) chosen[playerIndex] = slots = new string[2];
            string previous = slots[werewolf ? 1 : 0];
            if (previous == key) return;
            slots[werewolf ? 1 : 0] = key;
            // The old skin is taken off before the new one goes on, so two skins never replace the
            // same model at once.
            Select(previous, playerIndex, false);
            Select(key, playerIndex, true);
        }

        private static void Select(string key, int playerIndex, bool on)
        {
            object[] definition;
            if (key == null || !PlayerSkins.Definitions().TryGetValue(key, out definition)) return;
            Action<int, bool> select = definition[2] as Action<int, bool>;
            if (select == null) return;
            try { select(playerIndex, on); }
            catch (Exception e) { Log.Error("[Appearance] Skin « " + key + " » en erreur : " + e); }
        }

        private static int IndexOf(string key)
        {
            int i = 0;
            foreach (string candidate in PlayerSkins.Definitions().Keys)
            {
                if (candidate == key) return i;
                i++;
            }
            return -1;
        }

        /// <summary>Bit 0 : côté loup ; au-dessus : index du skin + 1 (0 = apparence du jeu).</summary>
        private static int Encode(bool werewolf, int index)
        {
            return ((index + 1) << 1) | (werewolf ? 1 : 0);
        }

        private static Dictionary<int, string[]> Chosen()
        {
            Dictionary<int, string[]> table = AppDomain.CurrentDomain.GetData(ChosenKey) as Dictionary<int, string[]>;
            if (table == null)
            {
                table = new Dictionary<int, string[]>();
                AppDomain.CurrentDomain.SetData(ChosenKey, table);
            }
            return table;
        }
    }
}
