using Fusion;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Base class of a NEW, mod-defined effect — an effect the game doesn't know. It rides
    /// the game's existing effect pipeline (a network object carrying a running timer), so
    /// the game applies it to a player, counts it down and shows its decals,
    /// with no new network plumbing and no change on the base game's side.
    /// </summary>
    /// <remarks>
    /// A concrete effect supplies, as constants:
    /// <list type="bullet">
    ///   <item><description><see cref="TranslateKey"/> — its own string in the 7-language table;</description></item>
    ///   <item><description><see cref="EffectColor"/> — the tint of its decals (a colour carries no name);</description></item>
    ///   <item><description><see cref="Kind"/> — whether it counts as positive or negative to the game.</description></item>
    /// </list>
    /// Declare it and give it a list with <see cref="CustomEffects.Define"/>:
    /// <code>
    /// [NetworkBehaviourWeaved(3)]
    /// public sealed class FaimDeLoupEffect : CustomEffect
    /// {
    ///     protected override string TranslateKey => "DUCK_EFFECT_FAIM_DE_LOUP";
    ///     protected override Color EffectColor => new Color(0.7f, 0.25f, 0.9f);
    ///     protected override EffectType Kind => EffectType.POSITIVE;
    /// }
    /// </code>
    /// <para>The <c>3</c> is the number of 4-byte words of network state the behaviour
    /// reserves.</para>
    /// </remarks>
    [NetworkBehaviourWeaved(3)]
    public abstract class CustomEffect : Effect
    {
        /// <summary>Gets the translation key of the effect's visible name.</summary>
        protected abstract string TranslateKey { get; }

        /// <summary>Gets the decal colour. The game carries no name, so a colour is one.</summary>
        protected virtual Color EffectColor { get { return Color.white; } }

        /// <summary>Gets the polarity. A wrong one makes a good effect read as a threat.</summary>
        protected virtual EffectType Kind { get { return EffectType.Positive; } }

        /// <summary>Gets how long it lasts when no explicit duration is set.</summary>
        protected virtual float DefaultDuration { get { return 10f; } }

        /// <summary>
        /// The game reads these fields, so they are filled from the subclass constants before it
        /// spawns the effect.
        /// </summary>
        protected virtual void Awake()
        {
            translateKey = TranslateKey;
            color = EffectColor;
            effectType = Kind;
            // A duration already set above zero is kept; zero or negative falls back to
            // DefaultDuration.
            if (duration <= 0f) { duration = DefaultDuration; }
        }

        /// <summary>
        /// Registers itself with a live list, then lets the game spawn it. A null reference
        /// raised by the game's own <c>Spawned</c> is logged and ignored.
        /// </summary>
        public override void Spawned()
        {
            List<CustomEffect> live;
            // Instances are listed by their exact runtime type, so a lookup by a base type finds
            // no subclass instances.
            if (!Live.TryGetValue(GetType(), out live))
            {
                Live[GetType()] = live = new List<CustomEffect>();
            }
            // Registration happens before base.Spawned so the effect counts as live even if the
            // game's spawn throws below.
            live.Add(this);
            try { base.Spawned(); }
            catch (NullReferenceException error) { Log.Warning("[CustomEffect] Affichage de " + GetType().Name + " ignoré : " + error.Message); }
        }

        /// <summary>Forgets itself, so a vanished effect is neither shown nor counted.</summary>
        public override void Despawned(NetworkRunner runner, bool hasState)
        {
            List<CustomEffect> live;
            // Removal happens before base.Despawned so queries during teardown no longer see this
            // instance.
            if (Live.TryGetValue(GetType(), out live)) { live.Remove(this); }
            base.Despawned(runner, hasState);
        }

        /// <summary>Nothing to apply.</summary>
        public override void ApplyEffectToPlayerSpecific(PlayerRef player)
        {
        }

        /// <summary>Nothing to remove.</summary>
        public override void RemoveEffectFromPlayerSpecific(PlayerRef player)
        {
        }

        /// <summary>
        /// Whether this effect is currently running on the given player.
        /// </summary>
        /// <param name="player">The player to test.</param>
        /// <returns><c>true</c> while the effect runs on that player.</returns>
        public bool IsActiveFor(PlayerController player)
        {
            // All four checks must hold: the network object exists, the effect targets this
            // player, and its timer is running and not expired on this runner.
            return player != null
                && Object != null
                && EffectPlayer == player.Ref
                && EffectTimer.IsRunning
                && !EffectTimer.Expired(Runner);
        }

        /// <summary>
        /// Whether the given effect is running on the given player, without holding a reference
        /// to one. A behaviour usually asks this rather than keeping the effect object around.
        /// </summary>
        /// <typeparam name="T">The effect to look for.</typeparam>
        /// <param name="player">The player to test.</param>
        public static bool IsActiveFor<T>(PlayerController player) where T : CustomEffect
        {
            if (player == null) { return false; }
            List<CustomEffect> live;
            if (!Live.TryGetValue(typeof(T), out live)) { return false; }
            for (int index = 0; index < live.Count; index++)
            {
                // Null entries are skipped, so a destroyed instance still in the list is not
                // queried.
                if (live[index] != null && live[index].IsActiveFor(player)) { return true; }
            }
            return false;
        }

        /// <summary>All live instances of an effect, for the rare case a caller needs them.</summary>
        /// <typeparam name="T">The effect to list.</typeparam>
        public static List<T> LiveInstances<T>() where T : CustomEffect
        {
            List<T> result = new List<T>();
            List<CustomEffect> live;
            if (Live.TryGetValue(typeof(T), out live))
            {
                foreach (CustomEffect instance in live)
                {
                    T typed = instance as T;
                    // The instance test uses Unity's overloaded null check, which also catches
                    // destroyed objects that the cast alone would pass.
                    if (typed != null && instance != null) { result.Add(typed); }
                }
            }
            return result;
        }

        /// <summary>
        /// Shared by all effect types and touched only from Spawned, Despawned and queries, with no
        /// locking.
        /// </summary>
        static readonly Dictionary<Type, List<CustomEffect>> Live = new Dictionary<Type, List<CustomEffect>>();
    }
}
