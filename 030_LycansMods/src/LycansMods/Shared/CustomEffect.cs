using System;
using System.Collections.Generic;
using UnityEngine;
using Fusion;

namespace LycansMods.Shared
{
    /// <summary>
    /// Effet provisoire posé sur un joueur par un mod : potion, malédiction, bonus.
    ///
    /// Les instances apparues sont suivies par type, ce qui permet de savoir si un
    /// effet est actif sur un joueur.
    /// </summary>
    public abstract class CustomEffect : Effect
    {
        /// <summary>Clé de traduction du prefab : le jeu y prend le libellé affiché.</summary>
        protected abstract string TranslateKey { get; }

        protected virtual Color EffectColor => Color.white;

        protected virtual EffectType Kind => EffectType.Neutral;

        /// <summary>
        /// Durée appliquée quand celle du prefab n'est pas positive.
        /// </summary>
        protected virtual float DefaultDuration => 10f;

        protected virtual void Awake()
        {
            // These base fields are filled before Spawned. A positive duration set on the prefab
            // is kept.
            translateKey = TranslateKey;
            color = EffectColor;
            effectType = Kind;
            if (duration <= 0f)
                duration = DefaultDuration;
        }

        /// <summary>
        /// Ajoute l'instance à la liste des instances vivantes de son type.
        /// </summary>
        public override void Spawned()
        {
            // The instance is tracked before base.Spawned, so it stays listed even if the base
            // call throws.
            if (!Live.TryGetValue(GetType(), out var list))
                Live[GetType()] = list = new List<CustomEffect>();
            list.Add(this);
            try
            {
                base.Spawned();
            }
            catch (NullReferenceException ex)
            {
                Log.Warning("[CustomEffect] Affichage de " + GetType().Name + " ignoré : " + ex.Message);
            }
        }

        public override void Despawned(NetworkRunner runner, bool hasState)
        {
            if (Live.TryGetValue(GetType(), out var list))
                list.Remove(this);
            base.Despawned(runner, hasState);
        }

        /// <summary>
        /// These do nothing by design. Consumers query IsActiveFor instead of relying on the effect
        /// to apply itself.
        /// </summary>
        public override void ApplyEffectToPlayerSpecific(PlayerRef player)
        {
        }

        public override void RemoveEffectFromPlayerSpecific(PlayerRef player)
        {
        }

        /// <summary>
        /// Keyed by exact runtime type, so IsActiveFor&lt;T&gt; for a base type does not find its
        /// subclasses.
        /// </summary>
        private static readonly Dictionary<Type, List<CustomEffect>> Live = new Dictionary<Type, List<CustomEffect>>();

        public bool IsActiveFor(PlayerController player)
        {
            // An expired timer on an effect that is not yet despawned counts as inactive.
            return player != null && Object != null && EffectPlayer == player.Ref
                && EffectTimer.IsRunning && !EffectTimer.Expired(Runner);
        }

        /// <summary>
        /// Vrai si un effet de type <typeparamref name="T"/> est posé sur le joueur et encore actif.
        /// </summary>
        public static bool IsActiveFor<T>(PlayerController player) where T : CustomEffect
        {
            if (player == null || !Live.TryGetValue(typeof(T), out var list))
                return false;
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null && list[i].IsActiveFor(player))
                    return true;
            return false;
        }

        /// <summary>Instances vivantes de type <typeparamref name="T"/>.</summary>
        public static List<T> LiveInstances<T>() where T : CustomEffect
        {
            var result = new List<T>();
            if (Live.TryGetValue(typeof(T), out var list))
                foreach (var effect in list)
                    if (effect is T typed && effect != null)
                        result.Add(typed);
            return result;
        }
    }
}
