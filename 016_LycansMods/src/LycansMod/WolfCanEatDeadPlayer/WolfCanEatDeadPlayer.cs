/*
 * Lets a transformed wolf devour a dead player's body to regain stamina, a limited number of times
 * per body. Per-body use counts live in a networked CorpseState found on the shared carrier, which
 * may not exist yet. The prompt rule and the interaction both go through CanEat. The interaction
 * sends an action request, and its handler, DoEat, checks CanEat again before raising the counter
 * and the wolf's Hunger. Counters go back to zero at each round start.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using Fusion;
using UnityEngine;
using Managers;
using LycansMods.Shared;

namespace LycansMod.WolfCanEatDeadPlayer
{
    /// <summary>
    /// Loup transformé : près du cadavre d'un joueur, l'interaction le dévore pour regagner de
    /// l'endurance, un nombre de fois limité par cadavre.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.wolf-eat-dead";
        public const string Name = "Lycans Wolf Can Eat Dead Player";
        public const string Version = "1.0.3";
        public const string Status = "stable";

        /// <summary>
        /// Set only after DevMode.Guard passes; every rule that reads them is registered later in
        /// the same Awake, so none runs while they are unset.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _usesPerCorpse;
        private static ConfigEntry<int> _hungerPerUse;

        /// <summary>État partagé, ou <c>null</c> si le porte-état n'est pas encore apparu.</summary>
        private static CorpseState State
        {
            // Fetched again on each access rather than cached, so callers must handle a null
            // result every time.
            get { return ModNetworkHub.Carrier?.GetComponent<CorpseState>(); }
        }

        private void Awake()
        {
            Log.Use(Logger);
            if (!DevMode.Guard(this, Name, Status))
                return;

            _enabled = Config.Bind("Général", "Active", true,
                "Activé par défaut, comme dans l'ancien modpack.");
            _usesPerCorpse = Config.Bind("Général", "UtilisationsParCadavre", 2,
                new ConfigDescription("Nombre de fois où un cadavre peut être dévoré.",
                    new AcceptableValueRange<int>(1, 10)));
            _hungerPerUse = Config.Bind("Général", "EnduranceParBouchee", 20,
                new ConfigDescription("Endurance regagnée à chaque fois.",
                    new AcceptableValueRange<int>(1, 100)));

            // Arguments {1} and {2} receive the remaining bites and the limit; with the default
            // limit 2 and an untouched body the prompt reads (2/2).
            Translations.Add("CALRINEX_UI_WOLF_EAT_DEAD",
                "Dévorer le cadavre ({1}/{2})", "Devour corpse ({1}/{2})",
                "Leiche fressen ({1}/{2})", "Devorar el cadáver ({1}/{2})",
                "Cesedi ye ({1}/{2})", "Divora il cadavere ({1}/{2})");
            ModRegistry.Register(Guid, "wolf:eat-dead");

            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, (v) => _enabled.Value = v)
                .Chapter("rules", "Un loup peut dévorer un cadavre la nuit pour regagner de l'endurance.")
                .Wiki(
                    "<b>Règle</b> · <b>Difficulté :</b> difficile\n" +
                    "La nuit, un loup (transformé) peut <b>dévorer un cadavre</b> pour regagner de l'<b>endurance</b>.\n" +
                    "• Nombre de bouchées par cadavre et endurance par bouchée réglables (partagées entre les loups).")
                .AddInt("Utilisations par cadavre", () => _usesPerCorpse.Value, (v) => _usesPerCorpse.Value = v, 1, 10)
                .AddInt("Endurance par bouchée", () => _hungerPerUse.Value, (v) => _hungerPerUse.Value = v, 1, 100);
            ModConfigPanel.EnsureInstalled();

            // Registered before the round-start handler that reads State; if State is still null
            // at round start, the counters are left as they were.
            ModNetworkHub.Register<CorpseState>();
            // Remise à zéro des compteurs au début de chaque manche.
            GameStateRules.OnRoundStartServer(RoundStartPriority, Name, delegate
            {
                CorpseState s = State;
                if (s != null)
                    for (int i = 0; i < CorpseState.MaxPlayers; i++) s.SetUsed(i, 0);
            });
            InteractRules.Before(InteractPriority, Name, TryEat);
            ActionRequests.Register(EatAction, delegate (PlayerController wolf, int corpseIndex, Vector3 unused)
            {
                // corpseIndex is the player Index sent by TryEat, resolved back to a controller
                // here; the Vector3 is ignored.
                DoEat(wolf, PlayerLookup.ByIndex(corpseIndex));
            });
            PlayerTargetRules.Offer(TargetPriority, Name, delegate (PlayerTargetContext ctx)
            {
                int remaining;
                // Returning true claims the target prompt; remaining and the limit fill {1}/{2} ({0} is the key).
                if (!ctx.InRange || !CanEat(ctx.Player, ctx.Target, out remaining)) return false;
                GameManager.Instance.gameUI.UpdateInteraction(
                    "CALRINEX_UI_WOLF_EAT_DEAD", Color.white, InputActionName.Interact, remaining, _usesPerCorpse.Value);
                return true;
            });
            Logger.LogInfo(string.Format("{0} {1} chargé (actif={2}).", Name, Version, _enabled.Value));
        }

        // ------------------------------------------------------------------
        // Règles
        // ------------------------------------------------------------------

        /// <summary>
        /// Le loup peut-il dévorer ce joueur-ci ? <paramref name="remaining"/> reçoit ce qui
        /// <b>reste</b> à ce cadavre-là, ou <c>0</c> s'il n'y a pas de geste à offrir.
        /// </summary>
        private static bool CanEat(PlayerController wolf, PlayerController corpse, out int remaining)
        {
            remaining = 0;
            CorpseState state = State;
            if (!_enabled.Value || state == null || wolf == null || corpse == null
                || corpse == wolf || !corpse.IsDead) return false;
            // Only during play and not while voting is open; the wolf must also be transformed and
            // belong to the wolf team.
            if (GameManager.State.Current != GameState.EGameState.Play) return false;
            if (GameManager.Instance.CanVote) return false;
            if (!wolf.IsWolf || !ExtendedRoles.IsWolfTeam(wolf)) return false;
            // Example: limit 2 and used 1 give remaining 1; used 2 gives 0 and no offer. A limit
            // lowered below the used count gives a negative value, and an out-of-range index reads
            // int.MaxValue, so both return false.
            remaining = _usesPerCorpse.Value - state.GetUsed(corpse.Index);
            return remaining > 0;
        }

        private static void TryEat(InteractContext ctx)
        {
            int remaining;
            if (!CanEat(ctx.Player, ctx.TargetPlayer, out remaining)) return;

            // The interaction is marked as consumed even when this machine does not send the
            // request.
            ctx.Handled = true;
            // Le compteur et l'endurance sont appliqués sur l'hôte.
            if (ActionRequests.ShouldSendFrom(ctx.Player))
                ActionRequests.Request(EatAction, ctx.Player, ctx.TargetPlayer.Index, default(Vector3));
        }

        private const string EatAction = "wolf.eatdead";
        private const int InteractPriority = 40;
        private const int TargetPriority = 40;
        private const int RoundStartPriority = 300;

        private static void DoEat(PlayerController wolf, PlayerController corpse)
        {
            int remaining;
            if (!CanEat(wolf, corpse, out remaining)) return; // course entre deux clients

            // Raising the count by one is what eventually makes CanEat return false for this body
            // until the next round reset.
            State.SetUsed(corpse.Index, State.GetUsed(corpse.Index) + 1);
            // Clamped to 0..MaxHunger: with Hunger 90, 20 per bite and MaxHunger 100, the wolf
            // ends at 100.
            wolf.Hunger = Mathf.Clamp(wolf.Hunger + _hungerPerUse.Value, 0f, GameManager.Instance.MaxHunger);
            // remaining was computed before the increment, so remaining - 1 is what is left now.
            Log.Info("[WolfEatDead] Loup " + wolf.Index + " dévore le cadavre " + corpse.Index + ", restant=" + (remaining - 1) + ".");
        }
    }

    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.WolfCanEatDeadPlayer";
        public const string PLUGIN_NAME = "LycansMod.WolfCanEatDeadPlayer";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
