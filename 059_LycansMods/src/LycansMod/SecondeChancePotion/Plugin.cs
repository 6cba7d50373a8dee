/*
 * Adds a potion effect that lets its drinker survive one wolf kill. A hook on the kill RPC checks
 * that the victim is alive, carries a live SecondeChanceEffect and is being killed by a wolf, and
 * if so drops the kill on every peer. Only the peer with state authority then runs Escape, which
 * teleports the drinker and strips the effect, so the next wolf attack kills normally. Awake binds
 * the config entries that the effect definition and menu read through lambdas, then installs the
 * hook.
 */
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Fusion;
using UnityEngine;
using LycansMods.Shared;

namespace LycansMod.SecondeChancePotion
{
    /// <summary>L'effet : 120 s par defaut.</summary>
    [NetworkBehaviourWeaved(3)]
    public sealed class SecondeChanceEffect : CustomEffect
    {
        protected override string TranslateKey => "DUCK_EFFECT_SECONDE_CHANCE";
        protected override UnityEngine.Color EffectColor => new UnityEngine.Color(0.95f, 0.85f, 0.35f);
        protected override Effect.EffectType Kind => Effect.EffectType.Positive;
        /// <summary>
        /// CustomEffect.Awake applies this fallback only when the spawned effect's duration is zero
        /// or below.
        /// </summary>
        protected override float DefaultDuration => 120f;
    }

    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.potion.seconde-chance";
        public const string Name = "Lycans Potion Seconde Chance";
        public const string Version = "1.0.0";
        public const string Status = "stable";
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _duration;

        private void Awake()
        {
            Log.Use(Logger);
            // Returning here leaves the config unbound and the kill hook uninstalled, so _enabled
            // and _duration stay null and kills run unchanged.
            if (!DevMode.Guard(this, Name, Status)) return;
            _enabled = Config.Bind("Général", "Active", false, "Désactivé par défaut (nouvelle potion).");
            _duration = Config.Bind("Général", "DureeSecondes", 120, "");
            Translations.Add("DUCK_EFFECT_SECONDE_CHANCE", "Seconde chance", "Second Chance",
                "Zweite Chance", "Segunda oportunidad", "İkinci Şans", "Seconda possibilità");
            ModRegistry.Register(Guid, "potion:seconde-chance");
            // The getter and setter lambdas read and write the ConfigEntry value directly, so the
            // menu and the config file share one value.
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("potions", "La prochaine attaque de loup échoue : le buveur est téléporté plus loin.")
                .Wiki("<b>Potion</b> · positive\n"
                    + "Pendant l'effet, la <b>prochaine attaque de loup</b> sur le buveur <b>échoue</b> : il est <b>téléporté plus loin</b> sur la carte, et l'effet est consommé.\n"
                    + "• Une seule esquive par potion.\n"
                    + "• Ne protège pas d'un tir du chasseur ni d'un vote.")
                .AddInt("Durée (s)", () => _duration.Value, v => _duration.Value = v, 1, 120);
            ModConfigPanel.EnsureInstalled();
            CustomEffects.Define("SecondeChanceEffect", typeof(SecondeChanceEffect),
                () => _enabled.Value, () => _duration.Value);

            On.PlayerController.Rpc_Kill += (orig, self, killer) =>
            {
                var killerPlayer = killer != PlayerRef.None ? PlayerRegistry.GetPlayer(killer) : null;
                // A kill with no killer (PlayerRef.None), a killer without the wolf role, or an
                // already dead victim falls through to the game's own Rpc_Kill.
                if (self != null && !self.IsDead
                    && killerPlayer != null && killerPlayer.Role == PlayerController.PlayerRole.Wolf
                    && Active(self))
                {
                    // Seule l'autorite d'etat fait la logique (teleport,
                    // retrait) ; la mort est ignoree partout.
                    if (self.Object != null && self.Object.HasStateAuthority) Escape(self);
                    return;
                }
                orig(self, killer);
            };
            Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}).");
        }

        private static bool Active(PlayerController player)
            => CustomEffect.IsActiveFor<SecondeChanceEffect>(player);

        // Un buveur consomme la potion au premier loup qui tente de le tuer :
        // teleporte vers un loot au hasard a plus de 25 m, sinon 15 m en arriere.
        private static void Escape(PlayerController player)
        {
            var runner = player.Runner;
            GameManager.Rpc_BroadcastFollowSound(runner, "TELEPORT_START", player.transform.position, 20f, 1f);
            // The MapID filter drops loot belonging to other maps, so the destination stays on the
            // map being played, and the 25 m distance excludes nearby loot.
            var candidates = Object.FindObjectsOfType<Loot>()
                .Where(l => l != null && l.GetMapID() == GameManager.Instance.MapID && Vector3.Distance(l.transform.position, player.transform.position) > 25f)
                .ToList();
            // Random.Range with int bounds excludes the upper one, so with 3 candidates it picks
            // index 0, 1 or 2. With no candidates, a player at (0,0,0) facing +Z lands at
            // (0,0,-15).
            Vector3 dest = candidates.Count > 0
                ? candidates[UnityEngine.Random.Range(0, candidates.Count)].transform.position
                : player.transform.position - player.transform.forward * 15f;
            GameManager.Rpc_BroadcastFollowSound(runner, "TELEPORT_END", dest, 20f, 1f);
            player.CharacterMovementHandler.TeleportData =
                new NetworkTeleportData(dest, player.transform.rotation, true);
            // Climbing is cleared along with the teleport, so the player does not stay in a
            // climbing state at the new spot.
            player.IsClimbing = false;
            // LiveInstances returns a fresh list, so RemoveEffect, together with
            // CustomEffect.Despawned editing the registry, cannot disturb this loop. Every
            // instance on this player is removed, so stacked potions are all spent at once.
            foreach (var e in CustomEffect.LiveInstances<SecondeChanceEffect>())
            {
                if (e.EffectPlayer == player.Ref && e.Object != null)
                    player.PlayerEffectManager.RemoveEffect(e.Object.Id);
            }
            LycansMods.Shared.Log.Info($"[SecondeChance] {player.PlayerData.Username} esquive une attaque de loup.");
        }
    }

    /// <summary>
    /// These build metadata constants are separate from the Plugin.Guid, Name and Version that
    /// BepInPlugin uses.
    /// </summary>
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.SecondeChancePotion";
        public const string PLUGIN_NAME = "LycansMod.SecondeChancePotion";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
