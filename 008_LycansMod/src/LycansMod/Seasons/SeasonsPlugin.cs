using System;
using BepInEx;
using BepInEx.Configuration;
using Fusion;
using LycansMod.Seasons;
using LycansMods.Shared;
using UnityEngine;
namespace LycansMod.Seasons
{
    // Saisons : l'HÔTE tire une saison (printemps, été, automne, hiver) au round start, elle
    // vaut pour toute la partie. Elle pèse sur la météo et la température et change l'aspect :
    // teinte de l'herbe et de l'éclairage.
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.seasons";
        public const string Name = "Lycans Seasons";
        public const string Version = "1.0.1";
        public const string Status = "test";

        private const int RoundStartPriority = 7;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _choice;

        private static SeasonState State
        {
            get { return ModNetworkHub.Carrier?.GetComponent<SeasonState>(); }
        }

        private static int Current
        {
            get
            {
                var state = State;
                // Returns -1 when disabled, not yet networked, or before the host has picked,
                // since Stored 0 gives Season -1.
                return _enabled != null && _enabled.Value && state != null
                    && state.Object != null && state.Object.IsValid ? state.Season : -1;
            }
        }

        // La dernière saison annoncée (-1 : aucune).
        private int _announced = -1;

        private void Awake()
        {
            Log.Use(Logger);
            if (!DevMode.Guard(this, Name, Status))
            {
                return;
            }

            _enabled = Config.Bind("Général", "Active", false, "Désactivé par défaut (nouveau mod).");
            _choice = Config.Bind("Général", "Saison", 0, "0 = au hasard à chaque partie, 1 printemps, 2 été, 3 automne, 4 hiver.");
            ModRegistry.Register(Guid, "world:seasons");
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("world", "Une saison par partie : elle change la météo, la température et la nature.")
                .Wiki(
                    "<b>Monde</b> · avec <b>Lycans Weather</b>\n" +
                    "Chaque partie se joue en <b>printemps</b>, <b>été</b>, <b>automne</b> ou <b>hiver</b> (au hasard ou choisi par l'hôte), annoncé au début.\n" +
                    "• Printemps : averses, herbe vert vif.\n" +
                    "• Été : beau temps et orages, chaleur, herbe grillée.\n" +
                    "• Automne : pluie et brouillard, herbe rousse, lumière dorée.\n" +
                    "• Hiver : neige, froid (buée), herbe gelée, lumière froide.")
                .AddChoice("Saison", Choices,
                    () => Mathf.Clamp(_choice.Value, 0, 4), v => _choice.Value = v);
            ModConfigPanel.EnsureInstalled();
            ModNetworkHub.Register<SeasonState>();

            SeasonHooks.Publish(
                () => Current,
                id => { var c = Current; return c >= 0 && id >= 0 && id < Weights[c].Length ? Weights[c][id] : 1f; },
                () => Current < 0 ? 0f : Temperatures[Current],
                () => Current < 0 ? Color.clear : Grass[Current],
                () => Current < 0 ? Color.white : Light[Current]);

            GameStateRules.OnRoundStartServer(RoundStartPriority, Name, Pick);
            // Four admin commands, one per season; the copy in season keeps each lambda bound to
            // its own index instead of the final loop value.
            for (var i = 0; i < 4; i++)
            {
                var season = i;
                AdminCommands.Register("Saison", SeasonHooks.Labels[season], () => SetSeason(season));
            }
            Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}).");
        }

        // Le tirage du round (hôte) : la saison choisie, ou tirée au hasard.
        private static void Pick()
        {
            // Config 0 means random and 1 to 4 map to seasons 0 to 3; out-of-range values are
            // clamped first.
            var choice = Mathf.Clamp(_choice.Value, 0, 4);
            SetSeason(choice > 0 ? choice - 1 : UnityEngine.Random.Range(0, 4));
        }

        private static void SetSeason(int season)
        {
            var state = State;
            // Only the state authority may write; on clients, and before the networked object
            // exists, this does nothing.
            if (state == null || !state.Object.HasStateAuthority)
            {
                return;
            }
            // Stored is offset by one so 0 stays free for not yet picked; season 2 is stored as 3.
            state.Stored = season + 1;
            Log.Info($"[Seasons] Saison : {SeasonHooks.Labels[season]}.");
        }

        private static readonly string[] Choices = { "Au hasard", "Printemps", "Été", "Automne", "Hiver" };

        // Poids par saison ([saison][id du temps]).
        private static readonly float[][] Weights =
        {
            new[] { 1.0f, 1.5f, 0.6f, 0.8f, 0.05f, 1.2f }, // Printemps : averses
            new[] { 1.8f, 0.5f, 1.6f, 0.3f, 0.0f, 0.8f },  // Été : soleil, chaleur d'orage
            new[] { 0.7f, 1.5f, 0.8f, 1.8f, 0.3f, 1.3f },  // Automne : pluie, brouillard
            new[] { 0.8f, 0.3f, 0.1f, 1.2f, 3.0f, 1.2f },  // Hiver : le ciel blanc
        };

        // Température par saison (°C).
        private static readonly float[] Temperatures = { 0f, 7f, -3f, -12f };

        // Teinte de l'herbe (alpha = intensité) par saison.
        private static readonly Color[] Grass =
        {
            new Color(0.42f, 0.82f, 0.32f, 0.45f),  // Printemps : vert vif
            new Color(0.78f, 0.76f, 0.40f, 0.40f),  // Été : jaune paille
            new Color(0.82f, 0.52f, 0.24f, 0.55f),  // Automne : roux
            new Color(0.72f, 0.74f, 0.66f, 0.50f),  // Hiver : gris-vert (gelé)
        };

        // Teinte de l'éclairage par saison.
        private static readonly Color[] Light =
        {
            new Color(1f, 1f, 0.98f),     // Printemps : neutre
            new Color(1.05f, 1f, 0.90f),  // Été : chaud, franc
            new Color(1.06f, 0.94f, 0.80f),  // Automne : doré
            new Color(0.90f, 0.96f, 1.08f),  // Hiver : froid
        };

        // L'annonce commune à tous.
        private void Update()
        {
            var state = State;
            if (state == null || state.Object == null || !state.Object.IsValid)
            {
                return;
            }
            // L'autorité tire si aucune saison n'est encore posée.
            if (state.Object.HasStateAuthority && state.Stored == 0 && _enabled.Value)
            {
                Pick();
            }

            if (GameManager.LocalGameState == GameState.EGameState.Pregame)
            {
                // Resetting in the lobby lets the same season be announced again in the next
                // match.
                _announced = -1;
            }
            var season = Current;
            // Waits until the shared hook reports this plugin's season, so the toast only shows
            // once the published value matches.
            if (SeasonHooks.Current != season)
            {
                return;
            }
            // La saison est annoncée à l'entrée en partie.
            if (season < 0 || season == _announced
                || GameManager.LocalGameState != GameState.EGameState.Play)
            {
                return;
            }
            _announced = season;
            ModToast.Show($"Saison : <b>{SeasonHooks.Labels[season]}</b>", 6f);
        }
    }

    // La saison : 0 = pas encore tirée, sinon saison+1. L'hôte l'écrit, les clients la lisent.
    [NetworkBehaviourWeaved(1)]
    public sealed class SeasonState : NetworkBehaviour
    {
        /// <summary>
        /// One weaved int at offset 0; this must agree with the size of 1 in
        /// NetworkBehaviourWeaved.
        /// </summary>
        [Networked, NetworkedWeaved(0, 1)]
        public unsafe int Stored
        {
            get { return NetworkedWeaving.GetInt(Ptr, 0); }
            set { NetworkedWeaving.SetInt(Ptr, 0, value); }
        }

        /// <summary>
        /// Gives -1 while Stored is 0.
        /// </summary>
        public int Season { get { return Stored - 1; } }
    }
}
