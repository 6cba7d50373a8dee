/*
 * Base class for game effects that are defined by a C# subclass. The subclass supplies a
 * translation key, a color, a kind and a default duration, and Awake copies them into the fields
 * the base Effect uses. Spawned adds each instance to a static list for its concrete type, and
 * Despawned removes it. IsActiveFor<T> and LiveInstances<T> then only scan spawned instances of
 * that type. A player counts as affected when an instance targets their PlayerRef and its timer is
 * running and not yet expired.
 */
using System;
using System.Collections.Generic;
using Fusion;
using UnityEngine;
using UnityEngine.UI;

namespace LycansMods.Shared
{
    /// Effect défini par une classe C#. Les instances vivantes sont suivies par type.
    [NetworkBehaviourWeaved(3)]
    public abstract class CustomEffect : Effect
    {
        protected abstract string TranslateKey { get; }
        protected virtual Color EffectColor => Color.white;
        protected virtual EffectType Kind => EffectType.Negative;
        /// Durée utilisée quand la potion ne donne pas la sienne.
        protected virtual float DefaultDuration => 10f;

        /// <summary>
        /// Keyed by the runtime type from GetType(), so a subclass of T gets its own list and is
        /// not found by IsActiveFor&lt;T&gt; or LiveInstances&lt;T&gt;.
        /// </summary>
        private static readonly Dictionary<Type, List<CustomEffect>> Live = new Dictionary<Type, List<CustomEffect>>();

        protected virtual void Awake() {
            translateKey = TranslateKey;
            color = EffectColor;
            effectType = Kind;
            // A positive duration already set on the instance is kept; zero or negative falls back
            // to DefaultDuration, e.g. 0 becomes 15 for a subclass returning 15f.
            if (duration <= 0f) duration = DefaultDuration;
        }

        public override void Spawned() {
            List<CustomEffect> live;
            if (!Live.TryGetValue(GetType(), out live)) Live[GetType()] = live = new List<CustomEffect>();
            // Registration happens before base.Spawned, so the instance is tracked even when the
            // base call throws.
            live.Add(this);
            // Only a NullReferenceException is caught and logged; any other exception still
            // propagates out of Spawned.
            try {
                base.Spawned();
            } catch (NullReferenceException e) {
                Log.Warning("[CustomEffect] Affichage de " + GetType().Name + " ignoré : " + e.Message);
            }
        }

        public override void Despawned(NetworkRunner runner, bool hasState) {
            List<CustomEffect> live;
            if (Live.TryGetValue(GetType(), out live)) live.Remove(this);
            base.Despawned(runner, hasState);
        }

        public override void ApplyEffectToPlayerSpecific(PlayerRef player) {
        }

        public override void RemoveEffectFromPlayerSpecific(PlayerRef player) {
        }

        /// Vrai tant que ce joueur porte l'effet et que son minuteur tourne encore.
        public bool IsActiveFor(PlayerController player) {
            // Object must be non-null and the timer running before Expired is asked, since it
            // needs the Runner; otherwise the result is false.
            if (player != null && Object != null && EffectPlayer == player.Ref && EffectTimer.IsRunning)
                return !EffectTimer.Expired(Runner);
            return false;
        }

        public static bool IsActiveFor<T>(PlayerController player) where T : CustomEffect {
            List<CustomEffect> live;
            // A null player, or a type with no instance spawned yet, gives false.
            if (player == null || !Live.TryGetValue(typeof(T), out live)) return false;
            for (int i = 0; i < live.Count; i++)
                if (live[i] != null && live[i].IsActiveFor(player)) return true;
            return false;
        }

        public static List<T> LiveInstances<T>() where T : CustomEffect {
            // A new list is built on each call, so callers can change it without touching the
            // registry.
            List<T> result = new List<T>();
            List<CustomEffect> live;
            if (Live.TryGetValue(typeof(T), out live)) {
                foreach (CustomEffect effect in live) {
                    T typed = effect as T;
                    if ((object)typed != null && effect != null) result.Add(typed);
                }
            }
            return result;
        }
    }
}
