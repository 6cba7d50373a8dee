using System.Collections.Generic;
using Fusion;
using UnityEngine;

namespace LycansMods.Shared;

/// <summary>
/// Base d'un effet de potion créé par un mod, à partir de <see cref="Effect"/>.
///
/// Un mod n'instancie jamais cette classe : il hérite.
/// </summary>
public abstract class CustomEffect : Effect
{
    /// <summary>Clé de traduction du nom de l'effet.</summary>
    protected abstract string TranslateKey { get; }

    /// <summary>Couleur de l'icône.</summary>
    protected virtual Color EffectColor => Color.white;

    /// <summary>Nature de l'effet.</summary>
    protected virtual EffectType Kind => EffectType.Neutral;

    /// <summary>Durée par défaut si aucune n'est fixée.</summary>
    protected virtual float DefaultDuration => 10f;

    /// <summary>
    /// A duration already set above zero, for example on the prefab, is kept. Only zero or a
    /// negative value takes the default.
    /// </summary>
    protected virtual void Awake()
    {
        translateKey = TranslateKey;
        color = EffectColor;
        effectType = Kind;
        if (duration <= 0f)
        {
            duration = DefaultDuration;
        }
    }

    // S'inscrit dans le registre par classe avant le Spawned d'origine.
    public override void Spawned()
    {
        System.Type type = GetType();
        List<CustomEffect> list;
        if (!Live.TryGetValue(type, out list))
        {
            // The registry is keyed by exact runtime type, so IsActiveFor<T> with a base class
            // finds no subclass instances.
            Live[type] = list = new List<CustomEffect>();
        }
        list.Add(this);
        // L'effet doit continuer de s'appliquer même si l'affichage échoue.
        try
        {
            // Registration happens before base.Spawned, so the effect is already counted even if
            // the display below throws.
            base.Spawned();
        }
        catch (System.NullReferenceException e)
        {
            Log.Warning("[CustomEffect] Affichage de " + type.Name + " ignoré : " + e.Message);
        }
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        List<CustomEffect> list;
        if (Live.TryGetValue(GetType(), out list))
        {
            // Removal mirrors Spawned. An instance that never spawns is never listed, so the
            // lookups only see networked effects.
            list.Remove(this);
        }
        base.Despawned(runner, hasState);
    }

    public override void ApplyEffectToPlayerSpecific(PlayerRef player)
    {
    }

    public override void RemoveEffectFromPlayerSpecific(PlayerRef player)
    {
    }

    /// <summary>Vrai si cet effet est actif sur le joueur.</summary>
    public bool IsActiveFor(PlayerController player)
    {
        // Object is checked first because EffectTimer and Runner belong to the networked state and
        // are only valid while spawned.
        return player != null && Object != null && EffectPlayer == player.Ref && EffectTimer.IsRunning
               && !EffectTimer.Expired(Runner);
    }

    /// <summary>Vrai si un effet de cette classe est actif sur le joueur.</summary>
    public static bool IsActiveFor<T>(PlayerController player) where T : CustomEffect
    {
        if (player == null)
        {
            return false;
        }
        List<CustomEffect> list;
        if (!Live.TryGetValue(typeof(T), out list))
        {
            return false;
        }
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] != null && list[i].IsActiveFor(player))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Effets de cette classe actuellement présents dans le jeu.</summary>
    public static List<T> LiveInstances<T>() where T : CustomEffect
    {
        var result = new List<T>();
        List<CustomEffect> list;
        if (Live.TryGetValue(typeof(T), out list))
        {
            foreach (var effect in list)
            {
                // A destroyed Unity object compares equal to null under Unity's overloaded
                // operator, so such entries are skipped.
                if (effect is T typed && effect != null)
                {
                    result.Add(typed);
                }
            }
        }
        return result;
    }

    private static readonly Dictionary<System.Type, List<CustomEffect>> Live =
        new Dictionary<System.Type, List<CustomEffect>>();
}
