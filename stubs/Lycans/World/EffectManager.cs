// Stand-in for the game's EffectManager: the table of the game's effects (one prefab each). A potion names
// its effect by its index in this table. The game's own effects here are Speed, Invisibility and Paranoia; mods add theirs.
using System;
using System.Collections.Generic;
using Fusion;
using UnityEngine;

public partial class EffectManager : MonoBehaviour
{
    public static EffectManager _instance;

    /// <summary>The effect prefabs (inactive objects carrying a NetworkObject and the Effect).</summary>
    public Effect[] effects;

    /// <summary>The potion icons, one per potion slot (blank placeholders when missing).</summary>
    public Sprite[] potionSprites;

    private void Awake()
    {
        _instance = this;
        if (effects == null) effects = new Effect[]
        {
            Prefab<SpeedEffect>("EFFECT_SPEED", Effect.EffectType.Positive, 30f),
            Prefab<InvisibilityEffect>("EFFECT_INVISIBILITY", Effect.EffectType.Positive, 30f),
            Prefab<ParanoiaEffect>("EFFECT_PARANOIA", Effect.EffectType.Negative, 30f),
        };
    }

    private void OnDestroy()
    {
        if (_instance == this) _instance = null;
    }

    private static Effect Prefab<T>(string translateKey, Effect.EffectType effectType, float duration) where T : Effect
    {
        var prefab = new GameObject(typeof(T).Name);
        prefab.SetActive(false);
        prefab.AddComponent<NetworkObject>();
        Effect effect = prefab.AddComponent<T>();
        effect.translateKey = translateKey;
        effect.effectType = effectType;
        effect.duration = duration;
        DontDestroyOnLoad(prefab);
        return effect;
    }

    public static Effect GetEffect(int index) => _instance.effects[index];

    public static IEnumerable<Effect> GetEffects() => _instance != null ? _instance.effects : null;

    public static int GetEffectIndex(Effect effect) => _instance != null ? Array.IndexOf(_instance.effects, effect) : -1;

    public static Sprite GetPotionSprite(int index)
    {
        if (_instance == null) return null;
        if (_instance.potionSprites == null || _instance.potionSprites.Length <= index) Array.Resize(ref _instance.potionSprites, index + 1);
        if (_instance.potionSprites[index] == null)
            _instance.potionSprites[index] = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
        return _instance.potionSprites[index];
    }
}
