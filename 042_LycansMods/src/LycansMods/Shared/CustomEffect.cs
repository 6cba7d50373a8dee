/*
 * Base for mod potion effects built on the game's Effect type. Subclasses supply translation key,
 * colour, kind and default duration, which Awake copies into the base fields. Spawned adds each
 * instance to a static per-type registry and Despawned removes it, so static queries can find live
 * effects of a given concrete type. The instance IsActiveFor checks target player and timer, and
 * the generic overload scans the registry for any matching instance.
 */
using System;
using System.Collections.Generic;
using Fusion;
using UnityEngine;

namespace LycansMods.Shared;

/// <summary>
/// Effet de potion de mod. Les instances en vie sont suivies par type,
/// pour savoir si un effet est actif sur un joueur.
/// </summary>
[NetworkBehaviourWeaved(3)]
public abstract class CustomEffect : Effect
{
    /// <summary>
    /// Keyed by the concrete runtime type, so lookups by typeof(T) find only instances whose exact
    /// type is T, not subclasses.
    /// </summary>
    private static readonly Dictionary<Type, List<CustomEffect>> Live =
        new Dictionary<Type, List<CustomEffect>>();

    protected abstract string TranslateKey { get; }
    protected virtual Color EffectColor => Color.white;
    protected virtual EffectType Kind => EffectType.Neutral;
    protected virtual float DefaultDuration => 10f;

    protected virtual void Awake()
    {
        translateKey = TranslateKey;
        color = EffectColor;
        effectType = Kind;
        // A duration already above zero is kept; only zero or negative falls back to the subclass
        // default.
        if (duration <= 0f) duration = DefaultDuration;
    }

    public override void Spawned()
    {
        if (!Live.TryGetValue(GetType(), out var list))
        {
            list = new List<CustomEffect>();
            Live[GetType()] = list;
        }
        // Registered before the base call, so the instance stays tracked when base.Spawned throws
        // a NullReferenceException, which is logged and swallowed.
        list.Add(this);
        try
        {
            base.Spawned();
        }
        catch (NullReferenceException error)
        {
            Log.Warning($"[CustomEffect] Affichage de {GetType().Name} ignoré : {error.Message}");
        }
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        if (Live.TryGetValue(GetType(), out var list)) list.Remove(this);
        base.Despawned(runner, hasState);
    }

    public override void ApplyEffectToPlayerSpecific(PlayerRef player)
    {
    }

    public override void RemoveEffectFromPlayerSpecific(PlayerRef player)
    {
    }

    /// <summary>Vrai tant que cet effet est actif sur le joueur.</summary>
    public bool IsActiveFor(PlayerController player)
    {
        // False once the network object is gone or when the effect targets another player.
        // Otherwise it is active only while the timer runs and has not expired on this runner.
        if (player == null || Object == null || EffectPlayer != player.Ref) return false;
        return EffectTimer.IsRunning && !EffectTimer.Expired(Runner);
    }

    /// <summary>Une instance de T est-elle active sur ce joueur ?</summary>
    public static bool IsActiveFor<T>(PlayerController player) where T : CustomEffect
    {
        // False when no instance of T has spawned yet; null entries are skipped.
        if (player == null || !Live.TryGetValue(typeof(T), out var list)) return false;
        for (int i = 0; i < list.Count; i++)
            if (list[i] != null && list[i].IsActiveFor(player)) return true;
        return false;
    }

    /// <summary>Instances de T en vie.</summary>
    public static List<T> LiveInstances<T>() where T : CustomEffect
    {
        // Returns a new list, so callers can change it without touching the registry.
        var result = new List<T>();
        if (Live.TryGetValue(typeof(T), out var list))
            foreach (var effect in list)
                if (effect is T typed && effect != null) result.Add(typed);
        return result;
    }
}
