using System;
using System.Collections.Generic;
using Fusion;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Effet de potion personnalise, derive de <see cref="Effect"/>. Tient un
    /// registre des instances vivantes par type reel.
    /// </summary>
    [NetworkBehaviourWeaved(3)]
    public abstract class CustomEffect : Effect
    {
        /// <summary>Cle de traduction (Translations).</summary>
        protected abstract string TranslateKey { get; }

        /// <summary>Couleur de l'icone/halo.</summary>
        protected virtual Color EffectColor => Color.white;

        /// <summary>Type de l'effet : action ou statut.</summary>
        protected virtual EffectType Kind => EffectType.Neutral;

        /// <summary>Duree en secondes si la config n'a pas force de valeur.</summary>
        protected virtual float DefaultDuration => 10f;

        // Registre des instances vivantes, cle = type reel.
        private static readonly Dictionary<Type, List<CustomEffect>> Live
            = new Dictionary<Type, List<CustomEffect>>();

        /// <summary>
        /// The base Effect fields are filled in here from the overrides. A duration already set to
        /// a positive value is kept, and only zero or a negative value falls back to
        /// DefaultDuration.
        /// </summary>
        protected virtual void Awake()
        {
            translateKey = TranslateKey;
            color = EffectColor;
            effectType = Kind;
            if (duration <= 0f) duration = DefaultDuration;
        }

        public override void Spawned()
        {
            // Instances are keyed by their exact runtime type. IsActiveFor<T> and LiveInstances<T>
            // therefore find only effects whose type is exactly T, not subclasses.
            if (!Live.TryGetValue(GetType(), out var list))
                Live[GetType()] = list = new List<CustomEffect>();
            // The instance is registered before the base call, so a display failure inside
            // base.Spawned does not leave the effect untracked.
            list.Add(this);
            try { base.Spawned(); }
            catch (NullReferenceException ex)
            {
                // L'affichage peut echouer : l'effet reste fonctionnel, on
                // trace l'erreur au lieu de la laisser remonter.
                LycansMods.Shared.Log.Warning(
                    "[CustomEffect] Affichage de " + GetType().Name + " ignoré : " + ex.Message);
            }
        }

        public override void Despawned(NetworkRunner runner, bool hasState)
        {
            // The instance is removed from the registry before the base despawn, so a despawned
            // effect is no longer found.
            if (Live.TryGetValue(GetType(), out var list)) list.Remove(this);
            base.Despawned(runner, hasState);
        }

        // Pas d'action par joueur : l'etat se lit via IsActiveFor.
        public override void ApplyEffectToPlayerSpecific(PlayerRef player) { }
        public override void RemoveEffectFromPlayerSpecific(PlayerRef player) { }

        /// <summary>Vrai si cet effet est actif sur le joueur donne maintenant.</summary>
        public bool IsActiveFor(PlayerController player)
        {
            // An effect counts as active only while its timer is running and not yet expired. A
            // despawned object or a null player is never active.
            return player != null && Object != null && EffectPlayer == player.Ref
                && EffectTimer.IsRunning && !EffectTimer.Expired(Runner);
        }

        /// <summary>Vrai si une instance de <typeparamref name="T"/> est active sur le joueur.</summary>
        public static bool IsActiveFor<T>(PlayerController player) where T : CustomEffect
        {
            if (player == null || !Live.TryGetValue(typeof(T), out var list)) return false;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] != null && list[i].IsActiveFor(player)) return true;
            }
            return false;
        }

        /// <summary>Toutes les instances vivantes de <typeparamref name="T"/> (toutes joueurs).</summary>
        public static List<T> LiveInstances<T>() where T : CustomEffect
        {
            var result = new List<T>();
            if (Live.TryGetValue(typeof(T), out var list))
            {
                foreach (var e in list)
                {
                    // A new list is returned, so callers can remove effects while they loop over
                    // the result.
                    if (e is T typed && e != null) result.Add(typed);
                }
            }
            return result;
        }
    }
}
