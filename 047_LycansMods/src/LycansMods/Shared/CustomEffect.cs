/*
 * Extends the game's Effect so that a subclass configures itself through overridable properties,
 * and so that other code can ask whether a player is under a given effect type. Awake copies the
 * properties into the base fields. Spawned adds the instance to a static registry keyed by type,
 * and Despawned removes it. IsActiveFor<T> searches that registry for a matching target with a
 * running, unexpired timer. The per-player apply and remove overrides do nothing, so an effect
 * acts only through code that polls these queries.
 */
using System;
using System.Collections.Generic;
using Fusion;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>Base des effets des mods : l'effet se règle par ses propriétés, et chaque
    /// instance vivante est suivie par type pour savoir quel joueur en est touché.</summary>
    public abstract class CustomEffect : Effect
    {
        /// <summary>
        /// Keyed by exact runtime type, so IsActiveFor&lt;T&gt; and LiveInstances&lt;T&gt; find
        /// only instances whose type is exactly T, never subclasses of T.
        /// </summary>
        private static readonly Dictionary<Type, List<CustomEffect>> Live =
            new Dictionary<Type, List<CustomEffect>>();

        protected abstract string TranslateKey { get; }

        protected virtual Color EffectColor => Color.white;

        protected virtual EffectType Kind => EffectType.Positive;

        protected virtual float DefaultDuration => 10f;

        protected virtual void Awake()
        {
            translateKey = TranslateKey;
            color = EffectColor;
            effectType = Kind;
            // A positive duration already set is kept; only zero or a negative value falls back to
            // DefaultDuration.
            if (duration <= 0f)
                duration = DefaultDuration;
        }

        public override void Spawned()
        {
            if (!Live.TryGetValue(GetType(), out var list))
                Live[GetType()] = list = new List<CustomEffect>();
            list.Add(this);

            // The instance is registered before the base call, so if the base display code throws
            // a NullReferenceException, the exception is logged and the effect still counts as
            // live.
            try
            {
                base.Spawned();
            }
            catch (NullReferenceException e)
            {
                Log.Warning("[CustomEffect] Affichage de " + GetType().Name + " ignoré : " + e.Message);
            }
        }

        public override void Despawned(NetworkRunner runner, bool hasState)
        {
            if (Live.TryGetValue(GetType(), out var list))
                list.Remove(this);
            base.Despawned(runner, hasState);
        }

        public override void ApplyEffectToPlayerSpecific(PlayerRef player)
        {
        }

        public override void RemoveEffectFromPlayerSpecific(PlayerRef player)
        {
        }

        /// <summary>Vrai si cette instance vise le joueur et que son minuteur court encore.</summary>
        public bool IsActiveFor(PlayerController player)
        {
            if (player != null && Object != null && EffectPlayer == player.Ref && EffectTimer.IsRunning)
                return !EffectTimer.Expired(Runner);
            return false;
        }

        /// <summary>
        /// Returns true at the first registered instance that reports itself active for the player;
        /// it returns false for a null player or a type with no registered instance.
        /// </summary>
        public static bool IsActiveFor<T>(PlayerController player) where T : CustomEffect
        {
            if (player == null || !Live.TryGetValue(typeof(T), out var list))
                return false;

            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] != null && list[i].IsActiveFor(player))
                    return true;
            }
            return false;
        }

        public static List<T> LiveInstances<T>() where T : CustomEffect
        {
            var result = new List<T>();
            if (Live.TryGetValue(typeof(T), out var list))
            {
                foreach (var effect in list)
                {
                    if (effect is T typed && effect != null)
                        result.Add(typed);
                }
            }
            return result;
        }
    }
}
