/*
 * Base class for mod-defined player effects. Awake copies the subclass's translation key, color,
 * type and fallback duration into the base Effect fields. Spawned and Despawned add and remove
 * each instance in a static registry keyed by type. The static IsActiveFor<T> and LiveInstances<T>
 * read that registry, so code such as a host loop can find the spawned effects of one type without
 * searching the scene.
 */
using System;
using System.Collections.Generic;
using Managers;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Effet de joueur déclaré par un mod : traduction, couleur, type et durée
    /// par défaut, avec le suivi des instances vivantes par type d'effet.
    /// </summary>
    public abstract class CustomEffect : Effect
    {
        /// <summary>
        /// Keyed by the concrete runtime type, so instances are listed only under their own class
        /// and not under base types. Lists are emptied but never removed.
        /// </summary>
        private static readonly Dictionary<Type, List<CustomEffect>> Live =
            new Dictionary<Type, List<CustomEffect>>();

        protected abstract string TranslateKey { get; }
        protected virtual Color EffectColor => Color.white;
        protected virtual EffectType Kind => EffectType.Positive;

        /// <summary>
        /// Durée appliquée quand aucune durée n'est renseignée.
        /// </summary>
        protected virtual float DefaultDuration => 10f;

        protected virtual void Awake()
        {
            translateKey = TranslateKey;
            color = EffectColor;
            effectType = Kind;
            // A positive duration set before Awake is kept; zero or a negative value falls back to
            // DefaultDuration.
            if (duration <= 0f)
            {
                duration = DefaultDuration;
            }
        }

        public override void Spawned()
        {
            List<CustomEffect> instances;
            if (!Live.TryGetValue(GetType(), out instances))
            {
                Live[GetType()] = instances = new List<CustomEffect>();
            }
            // Added before base.Spawned runs, so a display failure caught below still leaves the
            // instance tracked.
            instances.Add(this);
            try
            {
                base.Spawned();
            }
            catch (NullReferenceException exception)
            {
                // L'affichage de l'effet a échoué ; le suivi des actifs
                // fonctionne quand même.
                Log.Warning(
                    "[CustomEffect] Affichage de " + GetType().Name +
                    " ignoré : " + exception.Message);
            }
        }

        public override void Despawned(Fusion.NetworkRunner runner, bool hasState)
        {
            List<CustomEffect> instances;
            if (Live.TryGetValue(GetType(), out instances))
            {
                // Removal is needed so LiveInstances stops returning the effect once it is gone.
                instances.Remove(this);
            }
            base.Despawned(runner, hasState);
        }

        /// <summary>
        /// Aucun traitement spécifique par joueur.
        /// </summary>
        public override void ApplyEffectToPlayerSpecific(Fusion.PlayerRef player)
        {
        }

        public override void RemoveEffectFromPlayerSpecific(Fusion.PlayerRef player)
        {
        }

        public bool IsActiveFor(PlayerController player)
        {
            // Active means the effect targets this player's ref and its timer is running and
            // unexpired; an instance that is spawned but expired returns false.
            return player != null && Object != null &&
                   EffectPlayer == player.Ref && EffectTimer.IsRunning &&
                   !EffectTimer.Expired(Runner);
        }

        public static bool IsActiveFor<T>(PlayerController player) where T : CustomEffect
        {
            List<CustomEffect> instances;
            if (player == null || !Live.TryGetValue(typeof(T), out instances))
            {
                return false;
            }
            // Returns true as soon as any tracked instance of T is active for the player.
            for (int i = 0; i < instances.Count; i++)
            {
                if (instances[i] != null && instances[i].IsActiveFor(player))
                {
                    return true;
                }
            }
            return false;
        }

        public static List<T> LiveInstances<T>() where T : CustomEffect
        {
            // A fresh list, so callers can keep iterating while instances spawn or despawn.
            var result = new List<T>();
            List<CustomEffect> instances;
            if (Live.TryGetValue(typeof(T), out instances))
            {
                foreach (CustomEffect instance in instances)
                {
                    var typed = instance as T;
                    // Null entries are skipped.
                    if (typed != null && instance != null)
                    {
                        result.Add(typed);
                    }
                }
            }
            return result;
        }
    }
}
