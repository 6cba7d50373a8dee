/*
 * Shared hook helpers that other mods use to take part in victory checks, vote counting and
 * weather. Victory and vote steps are registered on HookPipeline under a method name and run
 * against a string-keyed dictionary. Victory steps write a decision and a cancel flag, and vote
 * steps read and change per-player vote weights through VoteContext. Weather state passes between
 * plugins through AppDomain data slots, which every assembly in the domain can see. The weather
 * plugin publishes delegates with Publish, and other code calls them through WeatherHooks, falling
 * back to -1, NaN or no action when nothing is published.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Fusion;
using static GameState;
using UnityEngine;

namespace LycansMods.Shared
{
    public static class VictoryRules
    {
        /// <summary>
        /// Decide registers on this name and Run executes it, so both must use the same string for
        /// steps to be found.
        /// </summary>
        public const string Method = "GameManager.CheckForEndGame";
        private const string DecisionKey = "decision";

        /// <summary>Étape de décision de victoire (annoncer, ne rien faire → suite de la chaîne). La première décision l'emporte.</summary>
        public static void Decide(int priority, string owner, Func<VictoryContext, VictoryDecision> step)
        {
            // A step returning NoOpinion leaves the data untouched, so the next registered step still
            // gets to rule.
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data =>
            {
                var decision = step(new VictoryContext(data));
                if (decision == VictoryDecision.NoOpinion) return;
                // A shared preboxed value is stored instead of boxing the decision afresh. A
                // decision whose int lies outside 0..3 would throw at this index.
                data[DecisionKey] = Boxed[(int)decision];
                data["cancel"] = HookPipeline.True;
            });
        }

        /// <summary>Tire la décision ; NoOpinion = aucun mod n'a statué.</summary>
        public static int Run(bool fromScore, int wolvesAlive, int othersAlive)
        {
            // The decision is seeded with NoOpinion and cancel with false, so a run with no registered
            // step, or where every step passes, returns NoOpinion's value.
            var data = new Dictionary<string, object>
            {
                ["fromScore"] = fromScore,
                ["wolves"] = wolvesAlive,
                ["others"] = othersAlive,
                [DecisionKey] = Boxed[(int)VictoryDecision.NoOpinion],
                ["cancel"] = HookPipeline.False
            };
            HookPipeline.RunBefore(Method, data);
            // The cast unboxes whichever value the last writing step stored, or the NoOpinion seed
            // if no step wrote one.
            return (int)data[DecisionKey];
        }

        /// <summary>
        /// Preboxed decision values indexed by the enum's int, shared by Decide and Run. As a
        /// static initializer, it is set before any method here runs.
        /// </summary>
        private static readonly object[] Boxed = { 0, 1, 2, 3 };
    }

    public sealed class VoteContext
    {
        private readonly IDictionary<string, object> _data;
        /// <summary>
        /// The context is a view over the pipeline's dictionary, not a copy, so weights and cancel
        /// written through it are seen by later steps and by whoever holds the dictionary.
        /// </summary>
        internal VoteContext(IDictionary<string, object> data) { _data = data; }

        /// <summary>
        /// Throws if the dictionary has no "weights" entry. NewData seeds an empty one.
        /// </summary>
        private Dictionary<int, int> Weights { get { return (Dictionary<int, int>)_data["weights"]; } }

        /// <summary>Poids du vote du joueur (1 par défaut).</summary>
        public int GetWeight(PlayerController voter)
        {
            int w;
            // Weights are keyed by the player's PlayerId, and a voter with no entry counts as 1.
            // SetWeight overwrites an earlier step's weight instead of adding to it.
            return Weights.TryGetValue(voter.Ref.PlayerId, out w) ? w : 1;
        }
        public void SetWeight(PlayerController voter, int weight) { Weights[voter.Ref.PlayerId] = weight; }

        /// <summary>Joueur éliminé actuellement en tête (null si absent).</summary>
        public PlayerController Eliminated
        {
            get
            {
                object p;
                // NewData does not seed "eliminated", so this stays null until some other code
                // adds the key.
                return _data.TryGetValue("eliminated", out p) ? (PlayerController)p : null;
            }
        }
        public bool Cancel
        {
            get { return HookPipeline.IsCancelled(_data); }
            // Written with HookPipeline.Box and read with HookPipeline.IsCancelled, the same pair
            // the pipeline uses for its "cancel" key.
            set { _data["cancel"] = HookPipeline.Box(value); }
        }
    }

    public static class VoteRules
    {
        public const string Method = "GameManager.EndVote";

        /// <summary>Avant le comptage : poids du vote, annulation.</summary>
        public static void Before(int priority, string owner, Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data => step(new VoteContext(data)));
        }

        /// <summary>Après le comptage.</summary>
        public static void After(int priority, string owner, Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.After, data => step(new VoteContext(data)));
        }

        public static IDictionary<string, object> NewData()
        {
            // A fresh dictionary per vote: the weight table starts empty, so every voter starts at
            // weight 1, and cancel starts false.
            return new Dictionary<string, object>
            {
                ["weights"] = new Dictionary<int, int>(),
                ["cancel"] = HookPipeline.False
            };
        }
    }

    public static class WeatherHooks
    {
        private const string RegistryKey = "lycans.weather.extra";
        private const string CurrentKey = "lycans.weather.current";
        private const string ForceKey = "lycans.weather.force";
        private const string ForceNextKey = "lycans.weather.forceNext";
        private const string TemperatureOverrideKey = "lycans.weather.temperatureOverride";
        private const string TemperatureKey = "lycans.weather.temperature";

        /// <summary>Enregistre un type de météo jouable.</summary>
        public static void Register(int id, string name, string label, int baseType, bool nightOnly, Func<int> weight, Dictionary<string, float> overrides)
        {
            // Entries are untyped Hashtables so any plugin can read them by key without sharing a
            // type. Weight is a delegate, so it is evaluated when read, not when registered.
            var entry = new Hashtable
            {
                ["id"] = id,
                ["name"] = name,
                ["label"] = label,
                ["base"] = baseType,
                ["nightOnly"] = nightOnly,
                ["weight"] = weight,
                ["overrides"] = overrides
            };
            // Ids are not checked, so registering the same id twice adds two entries.
            Registry().Add(entry);
        }

        public static ArrayList Registry()
        {
            // The list is created on first use and stored back, so later callers from any assembly
            // in the domain get the same list.
            var list = AppDomain.CurrentDomain.GetData(RegistryKey) as ArrayList;
            if (list == null)
            {
                list = new ArrayList();
                AppDomain.CurrentDomain.SetData(RegistryKey, list);
            }
            return list;
        }

        /// <summary>Id de la météo en cours (-1 sans le mod Météo).</summary>
        public static int Current
        {
            // Returns -1 until the weather plugin publishes. After that, the published delegate is
            // called on every read.
            get { var f = AppDomain.CurrentDomain.GetData(CurrentKey) as Func<int>; return f != null ? f() : -1; }
        }

        /// <summary>
        /// Without a published delegate, Force and ForceNext do nothing.
        /// </summary>
        public static void Force(int id) { var f = AppDomain.CurrentDomain.GetData(ForceKey) as Action<int>; if (f != null) f(id); }
        public static void ForceNext(int id) { var f = AppDomain.CurrentDomain.GetData(ForceNextKey) as Action<int>; if (f != null) f(id); }

        public static void OverrideTemperature(Func<float> temperature)
        {
            // Replaces any earlier override. The delegate is called each time TemperatureOverride
            // is read.
            AppDomain.CurrentDomain.SetData(TemperatureOverrideKey, temperature);
        }

        /// <summary>NaN sans surcharge.</summary>
        public static float TemperatureOverride
        {
            get { var f = AppDomain.CurrentDomain.GetData(TemperatureOverrideKey) as Func<float>; return f != null ? f() : float.NaN; }
        }

        /// <summary>Température courante ; NaN si absente.</summary>
        public static float Temperature
        {
            // Any value under this key that is not a boxed float also yields NaN.
            get { return AppDomain.CurrentDomain.GetData(TemperatureKey) is float f ? f : float.NaN; }
        }

        /// <summary>Publié par le mod Météo.</summary>
        public static void Publish(Func<int> current, Action<int> force, Action<int> forceNext)
        {
            // Publish does not set temperature, which lives under its own key.
            AppDomain.CurrentDomain.SetData(CurrentKey, current);
            AppDomain.CurrentDomain.SetData(ForceKey, force);
            AppDomain.CurrentDomain.SetData(ForceNextKey, forceNext);
        }
    }
}
