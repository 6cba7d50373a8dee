using Fusion;
using System.Collections.Generic;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Effet personnalisé à utiliser dans les potions des mods.
    /// Dériver et fournir la clé de traduction ; couleur, type et durée par défaut
    /// peuvent être redéfinis. Au Awake, ces valeurs sont recopiées dans l'effet du jeu.
    /// </summary>
    public abstract class CustomEffect : Effect
    {
        /// <summary>Clé "UI Text" du nom affiché de l'effet (voir Shared/Translations.cs).</summary>
        protected abstract string TranslateKey { get; }

        /// <summary>Couleur de l'effet.</summary>
        protected virtual Color EffectColor => Color.white;

        /// <summary>Type de l'effet.</summary>
        protected virtual EffectType Kind => EffectType.Neutral;

        /// <summary>Durée par défaut (secondes), utilisée si la durée n'est pas positive.</summary>
        protected virtual float DefaultDuration => 10f;

        protected virtual void Awake()
        {
            // Copied over the game's own effect fields before Spawned, so the base effect shows
            // these values.
            translateKey = TranslateKey;
            color = EffectColor;
            effectType = Kind;

            // Une durée nulle ou négative couperait immédiatement l'effet :
            // on retombe alors sur la durée par défaut.
            if (duration <= 0f)
                duration = DefaultDuration;
        }

        // -- Registre des instances vivantes, par type ---------------------------
        // Alimenté au Spawned, vidé au Despawned ; sert à IsActiveFor<T> et
        // LiveInstances<T>.

        private static readonly Dictionary<System.Type, List<CustomEffect>> Live =
            new Dictionary<System.Type, List<CustomEffect>>();

        /// <summary>
        /// Registered before base.Spawned so that, even if the base throws, the instance is still
        /// tracked.
        /// </summary>
        public override void Spawned()
        {
            System.Type key = GetType();
            List<CustomEffect> list;
            if (!Live.TryGetValue(key, out list))
                Live[key] = list = new List<CustomEffect>();
            list.Add(this);
            try
            {
                base.Spawned();
            }
            catch (System.NullReferenceException e)
            {
                // L'affichage de l'effet par le jeu peut échouer : l'effet reste
                // enregistré, seul son affichage est ignoré.
                Log.Warning("[CustomEffect] Affichage de " + GetType().Name + " ignoré : " + e.Message);
            }
        }

        /// <summary>
        /// Removed by exact type; the registry is static, so an instance missing here would stay
        /// listed.
        /// </summary>
        public override void Despawned(NetworkRunner runner, bool hasState)
        {
            List<CustomEffect> list;
            if (Live.TryGetValue(GetType(), out list))
                list.Remove(this);
            base.Despawned(runner, hasState);
        }

        /// <summary>
        /// Left empty on purpose: subclasses override only the hooks they need.
        /// </summary>
        public override void ApplyEffectToPlayerSpecific(PlayerRef player)
        {
        }

        public override void RemoveEffectFromPlayerSpecific(PlayerRef player)
        {
        }

        /// <summary>true si cet effet est en cours sur ce joueur.</summary>
        public bool IsActiveFor(PlayerController player)
        {
            // Object is null once despawned; a stopped or expired timer means the effect is over.
            return player != null && Object != null
                && EffectPlayer == player.Ref
                && EffectTimer.IsRunning && !EffectTimer.Expired(Runner);
        }

        /// <summary>true si une instance vivante de T est en cours sur ce joueur.</summary>
        public static bool IsActiveFor<T>(PlayerController player) where T : CustomEffect
        {
            if (player == null) return false;
            List<CustomEffect> list;
            if (!Live.TryGetValue(typeof(T), out list)) return false;
            // Only the exact type T is searched; instances of subclasses are listed under their
            // own type.
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null && list[i].IsActiveFor(player))
                    return true;
            return false;
        }

        /// <summary>Les instances vivantes de T.</summary>
        public static List<T> LiveInstances<T>() where T : CustomEffect
        {
            var result = new List<T>();
            List<CustomEffect> list;
            if (Live.TryGetValue(typeof(T), out list))
                foreach (var e in list)
                    if (e is T t && e != null) result.Add(t);
            return result;
        }
    }
}
