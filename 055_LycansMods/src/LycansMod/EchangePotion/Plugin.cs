/*
 * Registers a neutral swap potion effect and wires hooks around it. A targeting rule shows a
 * choose or chosen prompt while the drinker aims at a valid player. An interaction rule consumes
 * that interact and sends a choose request. The choose handler re-validates the request and then
 * broadcasts it, and the chosen handler records the pair in the static Chosen map. When the effect
 * ends on the state authority it calls Swap, which takes and clears the choice and teleports both
 * players into each other's place. Chosen is also emptied on entering Pregame.
 */
using BepInEx;
using BepInEx.Configuration;
using LycansMods.Shared;
using System;
using System.Collections.Generic;
using Managers;
using UnityEngine;

namespace LycansMod.EchangePotion
{
    /// <summary>
    /// Potion d'Échange : le buveur échange sa place avec un joueur CHOISI. Pendant la
    /// durée de l'effet, il peut VISER un joueur et interagir pour le choisir ; pas de choix
    /// possible sans l'effet. À la fin de l'effet, s'il est en vie, ils échangent leurs
    /// positions et leur rotation.
    /// Personne de choisi → échange avec un joueur vivant tiré au hasard.
    ///
    /// Architecture : l'EFFET (CustomEffect, échange côté autorité) · la CIBLE
    /// (PlayerTargetRules) · l'INTERACTION (InteractRules avant l'origine) · le CHOIX
    /// synchronisé (ActionRequests, chez tous).
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.potion.echange";
        public const string Name = "Lycans Potion Echange"; // unique : identifie le mod auprès des registres
        public const string Version = MyPluginInfo.PLUGIN_VERSION;
        public const string Status = "stable";

        /// <summary>
        /// Static, so the lambdas handed to CustomEffects.Define and ModConfigRegistry read the
        /// current value each time they are called.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _duration;

        private const int InteractPriority = 15;
        private const int TargetPriority = 12;

        /// <summary>
        /// ChooseAction is the drinker's request; ChosenAction carries the validated result, where
        /// a negative index means the choice is cleared.
        /// </summary>
        private const string ChooseAction = "echange.choose";
        private const string ChosenAction = "echange.chosen";
        /// <summary>drinkerIndex → playerIndex choisi (chez tous ; effacé à la fin de l'effet ou à l'entrée en partie).</summary>
        private static readonly Dictionary<int, int> Chosen = new Dictionary<int, int>();

        void Awake()
        {
            Log.Use(Logger);
            // When the guard returns false, nothing below runs: no config, translations, effect or
            // hooks are registered.
            if (!DevMode.Guard(this, Name, Status)) return;

            // The 1–120 bound on the duration is applied only by the panel's AddInt, not by this
            // binding.
            _enabled = Config.Bind("Général", "Active", false, "Désactivé par défaut (nouvelle potion).");
            _duration = Config.Bind("Général", "DureeSecondes", 10, "Délai avant l'échange.");

            // Texts follow Translations' column order fr, en, de, es, tr, it; this key matches
            // EchangeEffect.TranslateKey, and the next two are the prompts chosen in the target
            // rule.
            Translations.Add("DUCK_EFFECT_ECHANGE", "Échange", "Swap", "Tausch", "Intercambio", "Takas", "Scambio");
            Translations.Add("ECHANGE_UI_CHOOSE", "Échanger avec ce joueur", "Swap with this player",
                "Mit diesem Spieler tauschen", "Intercambiar con este jugador", "Bu oyuncuyla yer değiştir", "Scambia con questo giocatore");
            Translations.Add("ECHANGE_UI_CHOSEN", "Partenaire d'échange ✔", "Swap partner ✔",
                "Tauschpartner ✔", "Compañero de intercambio ✔", "Takas ortağı ✔", "Partner di scambio ✔");

            ModRegistry.Register(Guid, "potion:echange");
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("potions", "Le buveur choisit un joueur : à la fin de l'effet, ils échangent leurs places.")
                .Wiki("<b>Potion</b> · neutre\nPendant l'effet, le buveur peut <b>viser un joueur</b> et interagir pour le <b>choisir</b> (il peut changer d'avis). À la <b>fin de l'effet</b>, ils <b>échangent leurs positions</b>.\n• Personne de choisi : échange avec un joueur vivant tiré au hasard.\n• La durée de l'effet est le temps pour choisir.\n• Peut sauver… ou jeter dans la gueule du loup.")
                .AddInt("Délai avant l'échange (s)", () => _duration.Value, v => _duration.Value = v, 1, 120);
            ModConfigPanel.EnsureInstalled();

            // The effect length is also the window for choosing, since CanChoose requires the
            // effect to be active on the drinker.
            CustomEffects.Define("EchangeEffect", typeof(EchangeEffect), () => _enabled.Value, () => _duration.Value);
            PlayerTargetRules.Offer(TargetPriority, Name, ctx =>
            {
                // The rule claims only an in-range, choosable target. sel compares the stored
                // choice with the aimed player: with Chosen[3] = 5, drinker 3 aiming at player 5
                // sees ECHANGE_UI_CHOSEN, and aiming at anyone else sees ECHANGE_UI_CHOOSE.
                if (!ctx.InRange || !CanChoose(ctx.Player, ctx.Target)) return false;
                bool sel = Chosen.TryGetValue(ctx.Player.Index, out int chosen) && chosen == ctx.Target.Index;
                GameManager.Instance.gameUI.UpdateInteraction(sel ? "ECHANGE_UI_CHOSEN" : "ECHANGE_UI_CHOOSE",
                    new Color(0.3f, 0.75f, 0.7f), InputActionName.Interact);
                return true;
            });
            InteractRules.Before(InteractPriority, Name, ctx =>
            {
                // Only a primary interaction on a valid target is taken. Handled is set wherever
                // the check passes, while ShouldSendFrom decides whether this instance actually
                // sends the request.
                if (!ctx.IsPrimary || !CanChoose(ctx.Player, ctx.TargetPlayer)) return;
                ctx.Handled = true;
                if (ActionRequests.ShouldSendFrom(ctx.Player))
                    ActionRequests.Request(ChooseAction, ctx.Player, ctx.TargetPlayer.Index, Vector3.zero);
            });
            ActionRequests.Register(ChooseAction, (drinker, targetIndex, _) =>
            {
                // The target is looked up by index and CanChoose is re-run, because the drinker
                // may have died or the effect may have ended since aiming. Only then is the result
                // broadcast.
                if (CanChoose(drinker, PlayerLookup.ByIndex(targetIndex)))
                    ActionRequests.Broadcast(ChosenAction, drinker, targetIndex, Vector3.zero);
            });
            ActionRequests.Register(ChosenAction, (drinker, targetIndex, _) =>
            {
                // A negative index, as sent by Swap, removes the entry. Any other index overwrites
                // it, so changing one's mind simply replaces the previous target.
                if (drinker == null) return;
                if (targetIndex < 0) Chosen.Remove(drinker.Index);
                else Chosen[drinker.Index] = targetIndex;
            });
            // Clears choices left over from a previous game.
            GameStateRules.AfterEnter(GameState.EGameState.Pregame, 100, Name, _ => Chosen.Clear());

            Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}).");
        }

        private static bool Active(PlayerController player)
            => CustomEffect.IsActiveFor<EchangeEffect>(player);

        /// <summary>
        /// The game must be in Play. The drinker must be alive, not a wolf, and under the effect;
        /// the target must be another living player.
        /// </summary>
        private static bool CanChoose(PlayerController drinker, PlayerController target)
            => GameManager.State.Current == GameState.EGameState.Play
               && drinker != null && !drinker.IsDead && !drinker.IsWolf && Active(drinker)
               && target != null && target != drinker && !target.IsDead;

        internal static void Swap(PlayerController drinker)
        {
            if (drinker == null) return;
            // The choice is removed and a clear is broadcast before any early return, so no stale
            // choice survives even when the drinker is dead or the game has left Play.
            bool hadChoice = Chosen.TryGetValue(drinker.Index, out int chosenIndex);
            Chosen.Remove(drinker.Index);
            if (hadChoice) ActionRequests.Broadcast(ChosenAction, drinker, -1, Vector3.zero);
            if (drinker.IsDead || !PlayerLookup.Ready || GameManager.State.Current != GameState.EGameState.Play) return;

            var others = new List<PlayerController>();
            // Candidates are every non-null living player except the drinker; with none, no swap
            // happens.
            PlayerRegistry.ForEach(p => { if (p != null && p != drinker && !p.IsDead) others.Add(p); });
            if (others.Count == 0) return;

            // The chosen player is used only if still among the living candidates. Otherwise a
            // random one is picked: Range's int upper bound is exclusive, so a Count of 3 gives an
            // index of 0 to 2.
            var choice = hadChoice ? PlayerLookup.ByIndex(chosenIndex) : null;
            var other = choice != null && others.Contains(choice)
                ? choice
                : others[UnityEngine.Random.Range(0, others.Count)];

            // Both poses are captured before either TeleportData is written, so each player
            // receives the other's original position and rotation.
            Vector3 posA = drinker.transform.position, posB = other.transform.position;
            Quaternion rotA = drinker.transform.rotation, rotB = other.transform.rotation;
            GameManager.Rpc_BroadcastFollowSound(drinker.Runner, "TELEPORT_START", posA, 20f, 1f);
            GameManager.Rpc_BroadcastFollowSound(drinker.Runner, "TELEPORT_START", posB, 20f, 1f);
            drinker.CharacterMovementHandler.TeleportData = new NetworkTeleportData(posB, rotB, true);
            other.CharacterMovementHandler.TeleportData = new NetworkTeleportData(posA, rotA, true);
            // Climbing is turned off on both players as they leave their original spot.
            drinker.IsClimbing = false;
            other.IsClimbing = false;
            Log.Info($"[Echange] {drinker.PlayerData.Username} échange sa place avec {other.PlayerData.Username}.");
        }

    }
}
