/*
 * Publishes and compares a fingerprint of the mod setup through Fusion session custom properties
 * each time the GameManager spawns. The host (runner.IsServer) writes four keys: a DEV flag, a
 * hash of the registered network type names, a hash of the sorted capability list, and that list's
 * count. Every other peer reads these keys back and compares them with its own values. A mismatch
 * is logged and, if the showBanner callback allows it, stored as a rich-text warning. OnGUI draws
 * that warning on one persistent GameObject for 30 seconds or until it is clicked, and nothing is
 * blocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Core
{
    /// <summary>
    /// Contrôle léger au moment de rejoindre : l'hôte publie son mode DEV et la liste de ses mods dans les
    /// propriétés de session (mise à jour côté Photon, sans ouvrir de socket supplémentaire) ; les autres
    /// comparent et affichent un bandeau d'avertissement s'il y a divergence. Ça ne coupe rien : c'est un
    /// diagnostic pour éviter les désynchronisations silencieuses.
    /// </summary>
    internal sealed class SessionCheck : MonoBehaviour
    {
        /// <summary>
        /// Session property keys shared by Publish and Compare; the host and the clients must use
        /// the same strings for the lookups to match.
        /// </summary>
        private const string DevKey = "lycdev";
        private const string NetKey = "lycnet";
        private const string ModsKey = "lycmods";
        private const string CountKey = "lyccount";

        /// <summary>
        /// Created lazily by Ensure on the first spawn and kept across scene loads; Compare and the
        /// banner state live on it, while Publish is static.
        /// </summary>
        private static SessionCheck _instance;

        /// <summary>
        /// Read on every Show call rather than at install time, so the answer can change during the
        /// session.
        /// </summary>
        private static Func<bool> _showBanner = () => true;

        /// <param name="showBanner">Se consulte à chaque affichage : permet à un mod de reprendre le contrôle (portail).</param>
        public static void Install(Func<bool> showBanner)
        {
            // A null callback falls back to always showing the banner.
            _showBanner = showBanner ?? (() => true);
            Install();
        }

        public static void Install()
        {
            On.GameManager.Spawned += (orig, self) =>
            {
                // The original Spawned runs before the check, so the check sees whatever state the
                // game's own Spawned left behind.
                orig(self);
                try
                {
                    // Ensure must come before the client branch, because Compare is an instance
                    // method called on _instance; exceptions from either branch are only logged.
                    Ensure();
                    if (self.Runner.IsServer) Publish(self.Runner); else _instance.Compare(self.Runner);
                }
                catch (Exception e) { Log.Warning("[SessionCheck] Contrôle des mods impossible : " + e.Message); }
            };
        }

        private static void Ensure()
        {
            if (_instance != null) return;
            var go = new GameObject("LycansSessionCheck");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<SessionCheck>();
        }

        /// <summary>
        /// Hashes the names joined with '|' in the order ModNetworkHub yields them, so a different
        /// set or a different order gives a different value.
        /// </summary>
        private static int NetHash() => ModProposals.Hash(string.Join("|", ModNetworkHub.RegisteredTypeNames));

        /// <summary>
        /// The ordinal sort makes the joined string, and therefore ModsHash, independent of the
        /// order in which capabilities were registered.
        /// </summary>
        private static List<string> Mods() => ModRegistry.AllCapabilities().OrderBy(c => c, StringComparer.Ordinal).ToList();
        private static int ModsHash() => ModProposals.Hash(string.Join("|", Mods()));

        /// <summary>Hôte : publie ses capacités et son mode dans la session.</summary>
        private static void Publish(NetworkRunner runner)
        {
            var info = runner.SessionInfo;
            if (info == null || !info.IsValid) return;
            // Existing properties are copied into the patch first and the four keys are then
            // overwritten, so the patch carries every earlier key alongside the new values.
            var patch = new Dictionary<string, SessionProperty>();
            if (info.Properties != null)
                foreach (var kv in info.Properties) patch[kv.Key] = kv.Value;
            // The DEV flag is stored as 1 or 0, and Compare reads it back with an int cast.
            patch[DevKey] = DevMode.Enabled ? 1 : 0;
            patch[NetKey] = NetHash();
            patch[ModsKey] = ModsHash();
            // Mods() is rebuilt here for the count and again for the log line; each call sorts the
            // full capability list.
            patch[CountKey] = Mods().Count;
            info.UpdateCustomProperties(patch);
            Log.Info("[SessionCheck] Session : mode DEV=" + DevMode.Enabled + ", " + Mods().Count + " capacité(s) de mods publiées.");
        }

        /// <summary>Client : compare aux propriétés de l'hôte et prévient en cas de divergence.</summary>
        private void Compare(NetworkRunner runner)
        {
            var info = runner.SessionInfo;
            // The network-hash key acts as the presence marker: if the properties or this key are
            // missing, the host is treated as not publishing and only the generic warning is
            // shown.
            if (info == null || info.Properties == null || !info.Properties.TryGetValue(NetKey, out var netProp))
            {
                Show(Translations.Text("L'hôte n'a pas les mods ObriDex (ou une ancienne version) : les mods peuvent ne pas fonctionner.", "The host does not have the ObriDex mods (or an old version): mods may not work."));
                return;
            }
            // An absent DEV key counts as not DEV; an absent count key becomes -1, which only
            // appears in the message text.
            bool hostDev = info.Properties.TryGetValue(DevKey, out var d) && (int)d == 1;
            int hostMods = info.Properties.TryGetValue(CountKey, out var c) ? (int)c : -1;
            bool sameNet = (int)netProp == NetHash();
            // A missing mods-hash key counts as a difference.
            bool sameMods = info.Properties.TryGetValue(ModsKey, out var m) && (int)m == ModsHash();

            var problems = new List<string>();
            if (hostDev != DevMode.Enabled) problems.Add(hostDev
                ? Translations.Text("L'hôte est en <b>mode DEV</b>, pas toi : mets « ModeDev = true » dans lycans.core.cfg et relance le jeu.", "The host is in <b>DEV mode</b>, you are not: set “ModeDev = true” in lycans.core.cfg and restart the game.")
                : Translations.Text("Tu es en <b>mode DEV</b>, pas l'hôte : mets « ModeDev = false » dans lycans.core.cfg et relance le jeu.", "You are in <b>DEV mode</b>, the host is not: set “ModeDev = false” in lycans.core.cfg and restart the game."));
            // A network-hash mismatch takes priority, and the softer capability message is added
            // only when the network hashes agree. For example, with identical network types but 5
            // host capabilities against 4, the message reads "host: 5, you: 4".
            if (!sameNet) problems.Add(Translations.Text("<b>Mods incompatibles avec l'hôte</b> : la partie risque de se désynchroniser. Installez exactement les mêmes mods.", "<b>Mods incompatible with the host</b>: the game may desync. Install exactly the same mods."));
            else if (!sameMods) problems.Add(Translations.Text(
                "Mods différents de l'hôte (hôte : " + hostMods + ", toi : " + Mods().Count + ") : certains mods ne marcheront que chez l'un de vous.",
                "Mods differ from the host (host: " + hostMods + ", you: " + Mods().Count + "): some mods will only work for one of you."));

            if (problems.Count == 0) { Log.Info("[SessionCheck] Mêmes mods et même mode que l'hôte."); return; }
            // Several problems are joined with newlines into a single banner.
            Show(string.Join("\n", problems));
        }

        private void Show(string text)
        {
            // The log gets the text with its bold tags stripped, while the banner keeps them for
            // the rich-text style.
            Log.Warning("[SessionCheck] " + text.Replace("<b>", "").Replace("</b>", ""));
            // When the callback returns false, the warning is only logged and any earlier banner
            // is left as it was.
            if (!_showBanner()) return;
            _warning = text;
            // Unscaled time keeps the 30-second countdown running even when the game's timeScale
            // is paused or slowed.
            _warningUntil = Time.unscaledTime + 30f;
        }

        private string _warning;
        private float _warningUntil;
        private Rect _rect;
        private GUIStyle _style;

        private void OnGUI()
        {
            // A null _warning means the banner was dismissed or never set.
            if (_warning == null || Time.unscaledTime > _warningUntil) return;
            // The style is built lazily inside OnGUI because GUI.skin is only usable during GUI
            // calls.
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.box) { richText = true, wordWrap = true, fontSize = 16, alignment = TextAnchor.MiddleCenter,
                    padding = new RectOffset(14, 14, 10, 10) };
            }
            // Width is capped at 760 and keeps 20 px margins on narrow screens: 1920 wide gives
            // 760, 600 wide gives 560. The height follows the wrapped text plus 8.
            float width = Mathf.Min(760f, Screen.width - 40f);
            float height = _style.CalcHeight(new GUIContent(_warning), width) + 8f;
            _rect = new Rect((Screen.width - width) / 2f, 24f, width, height);
            // The background colour is saved and restored so that the red tint applies only to
            // this button.
            var oldBg = GUI.backgroundColor;
            GUI.backgroundColor = new Color(0.75f, 0.1f, 0.1f, 0.95f);
            // Clicking the banner dismisses it before its 30 seconds run out.
            if (GUI.Button(_rect, _warning, _style)) _warning = null;
            GUI.backgroundColor = oldBg;
        }
    }
}
