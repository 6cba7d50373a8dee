using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Entrée dans un état de partie. Lycans Core enveloppe le onEnter de chaque état de la machine
    /// du jeu : data = { state, from, server, player, cancel }. Une étape « avant » qui annule saute
    /// le onEnter du jeu ; les étapes « après » tournent toujours.
    /// </summary>
    public sealed class StateEnterContext
    {
        private readonly IDictionary<string, object> _data;

        internal StateEnterContext(IDictionary<string, object> data)
        {
            _data = data;
        }

        /// <summary>L'état que l'on quitte.</summary>
        public GameState.EGameState From { get { return (GameState.EGameState)_data["from"]; } }

        /// <summary>Cette machine est l'hôte (serveur).</summary>
        public bool IsServer { get { return (bool)_data["server"]; } }

        /// <summary>Cette machine a un joueur (l'hôte en est un aussi).</summary>
        public bool IsPlayer { get { return (bool)_data["player"]; } }

        public bool Cancel
        {
            get { return HookPipeline.IsCancelled(_data); }
            set { _data["cancel"] = HookPipeline.Box(value); }
        }
    }

    public static class GameStateRules
    {
        /// <summary>
        /// Début de manche : l'hôte entre dans la chasse (Play) depuis l'avant-partie (Pregame).
        /// Lycans Core y distribue les rôles natifs (avant, priorité 0) puis termine le démarrage
        /// (après, priorité 800 : objets, téléportation, droit de bouger).
        /// </summary>
        private const GameState.EGameState RoundState = GameState.EGameState.Play;
        private const GameState.EGameState RoundFrom = GameState.EGameState.Pregame;

        /// <summary>Clé HookPipeline de l'entrée dans <paramref name="state"/>.</summary>
        public static string Method(GameState.EGameState state)
        {
            return "GameState.Enter." + state;
        }

        public static void BeforeEnter(GameState.EGameState state, int priority, string owner, Action<StateEnterContext> step)
        {
            HookPipeline.Register(Method(state), priority, owner, HookPhase.Before, data => step(new StateEnterContext(data)));
        }

        public static void AfterEnter(GameState.EGameState state, int priority, string owner, Action<StateEnterContext> step)
        {
            HookPipeline.Register(Method(state), priority, owner, HookPhase.After, data => step(new StateEnterContext(data)));
        }

        /// <summary>
        /// Sur l'hôte, au début de chaque manche, une fois les rôles natifs tirés : une priorité
        /// sous 800 passe avant la fin du démarrage (téléportation, objets).
        /// </summary>
        public static void OnRoundStartServer(int priority, string owner, Action step)
        {
            AfterEnter(RoundState, priority, owner, ctx =>
            {
                if (ctx.IsServer && ctx.From == RoundFrom) step();
            });
        }

        /// <summary>Données d'une entrée ; une par entrée, les étapes y écrivent « cancel ».</summary>
        public static IDictionary<string, object> NewData(GameState.EGameState state, GameState.EGameState from,
            bool isServer, bool isPlayer)
        {
            return new Dictionary<string, object>
            {
                ["state"] = state,
                ["from"] = from,
                ["server"] = HookPipeline.Box(isServer),
                ["player"] = HookPipeline.Box(isPlayer),
                ["cancel"] = HookPipeline.False
            };
        }
    }
}
