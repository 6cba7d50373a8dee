/*
 * VoteContext wraps the dictionary shared by the hooks on GameManager.EndVote. That dictionary
 * holds voter weights keyed by PlayerId, the eliminated player if any, and a cancel flag.
 * VoteRules.Before and After register steps for the two phases. NewData builds the starting
 * dictionary that the caller is expected to pass, so that the "weights" cast succeeds.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
namespace LycansMods.Shared
{
    /// Ce que les règles de vote voient et modifient pendant GameManager.EndVote.
    public sealed class VoteContext
    {
        private readonly IDictionary<string, object> _data;

        internal VoteContext(IDictionary<string, object> data) { _data = data; }

        private Dictionary<int, int> Weights { get { return (Dictionary<int, int>)_data["weights"]; } }

        public int GetWeight(PlayerController voter)
        {
            int weight;
            // A voter with no entry weighs 1. For example, after SetWeight(p, 2), GetWeight(p)
            // gives 2 and every other voter still gives 1.
            return Weights.TryGetValue(voter.Ref.PlayerId, out weight) ? weight : 1; // défaut = jeu
        }
        /// <summary>
        /// Overwrites any earlier weight, so among steps the last one to run decides a voter's
        /// weight.
        /// </summary>
        public void SetWeight(PlayerController voter, int weight) { Weights[voter.Ref.PlayerId] = weight; }

        /// null si personne n'est sorti ce tour-ci.
        public PlayerController Eliminated
        {
            // A missing "eliminated" key reads as null.
            get { object value; return _data.TryGetValue("eliminated", out value) ? (PlayerController)value : null; }
        }

        /// <summary>
        /// Stored as a boxed value through HookPipeline.Box and read back with
        /// HookPipeline.IsCancelled, the same form VictoryRules uses.
        /// </summary>
        public bool Cancel { get { return HookPipeline.IsCancelled(_data); } set { _data["cancel"] = HookPipeline.Box(value); } }
    }

    /// Poids et méthodes de vote déclarés par d'autres mods.
    public static class VoteRules
    {
        public const string Method = "GameManager.EndVote";

        public static void Before(int priority, string owner, Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, delegate(IDictionary<string, object> data)
            {
                step(new VoteContext(data));
            });
        }
        public static void After(int priority, string owner, Action<VoteContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.After, delegate(IDictionary<string, object> data)
            {
                step(new VoteContext(data));
            });
        }

        public static IDictionary<string, object> NewData()
        {
            // A fresh weights dictionary is made on each call, so every vote starts with all
            // voters at the default weight.
            return new Dictionary<string, object> { { "weights", new Dictionary<int, int>() }, { "cancel", HookPipeline.False } };
        }
    }
}
