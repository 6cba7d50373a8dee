/*
 * Adds a neutral potion effect, 20 seconds by default, during which the drinker's voice plays from
 * another living player's position. Awake sets up config, translations, the settings panel entry
 * and the effect definition, then hooks every VoiceSpeaker update. Each update checks whether the
 * speaker's player has the effect running and, if so, moves the speaker to the decoy from
 * DisguiseOf. The decoy comes from the effect's network id and a sorted player list, so clients
 * that see the same living players pick the same decoy.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using LycansMods.Shared;
using UnityEngine;


namespace LycansMod.VoixAutrePotion;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "LycansMod.VoixAutrePotion";
    public const string PLUGIN_NAME = "LycansMod.VoixAutrePotion";
    public const string PLUGIN_VERSION = "1.0.0";
}

/// <summary>
/// Effet réseau de la potion, dont chaque client se sert pour déplacer la voix du buveur.
/// </summary>
public sealed class VoixAutreEffect : CustomEffect
{
    protected override string TranslateKey => "DUCK_EFFECT_VOIX_AUTRE";
    protected override Color EffectColor => new Color(0.65f, 0.35f, 0.75f);
    protected override EffectType Kind => EffectType.Neutral;
    protected override float DefaultDuration => 20f;
}

/// <summary>
/// Potion « Voix d'un autre ».
///
/// La voix du buveur sort de la position d'un autre joueur (le même pour tout le
/// monde). Le leurre est choisi depuis l'identifiant réseau de l'effet.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "lycans.potion.voix-autre";
    public const string Name = "Lycans Potion Voix d'un autre";
    public const string Version = "1.0.0";
    public const string Status = "stable";

    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<int> _duration;

    private void Awake()
    {
        Log.Use(Logger);
        // When the guard returns false, Awake stops here, so no config, translation, effect
        // definition or voice hook is set up.
        if (!DevMode.Guard(this, Name, Status))
        {
            return;
        }
        _enabled = Config.Bind("Général", "Active", false, "Désactivé par défaut (nouvelle potion).");
        _duration = Config.Bind("Général", "DureeSecondes", 20, "");

        Translations.Add(
            "DUCK_EFFECT_VOIX_AUTRE",
            "Voix d'un autre", "Borrowed Voice", "Fremde Stimme", "Voz ajena", "Başkasının Sesi", "Voce altrui");

        ModRegistry.Register(Guid, "potion:voix-autre");
        ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
            .Chapter("potions", "La voix du buveur semble venir d'un autre joueur.")
                .Wiki("<b>Potion</b> · neutre\nPendant l'effet, la <b>voix du buveur</b> semble venir de la <b>position d'un autre joueur</b>, le même pour tout le monde.\n• Idéal pour semer la confusion… ou accuser quelqu'un.")
                .AddInt("Durée (s)", () => _duration.Value, v => _duration.Value = v, 1, 120);
        ModConfigPanel.EnsureInstalled();

        // The lambdas read the config entries at each call, so values changed later through the
        // panel are picked up without rebinding.
        CustomEffects.Define(
            "VoixAutreEffect", typeof(VoixAutreEffect),
            () => _enabled.Value, () => _duration.Value, null);

        On.VoiceSpeaker.Update += (orig, self) =>
        {
            // The original update runs first so the moved position is the one left in place at the
            // end of this Update.
            orig(self);
            PlayerController player = self != null ? self._playerController : null;
            if (player == null || !Active(player))
            {
                return;
            }
            PlayerController donor = DisguiseOf(player);
            if (donor != null)
            {
                // Only the speaker's transform moves; the drinker's own transform stays where it
                // is.
                self.transform.position = donor.transform.position;
            }
        };
        Logger.LogInfo(string.Format("{0} {1} chargé (actif={2}).", Name, Version, _enabled.Value));
    }

    private static bool Active(PlayerController player)
    {
        return CustomEffect.IsActiveFor<VoixAutreEffect>(player);
    }

    private static PlayerController DisguiseOf(PlayerController owner)
    {
        // The effect must have a network object because its id picks the decoy below.
        var effect = CustomEffect.LiveInstances<VoixAutreEffect>()
            .FirstOrDefault(e => e.EffectPlayer == owner.Ref && e.Object != null);
        if (effect == null || !PlayerLookup.Ready)
        {
            return null;
        }
        var others = new List<PlayerController>();
        PlayerRegistry.ForEach(p =>
        {
            // Dead players and the drinker are excluded, so a death during the effect can change
            // the decoy.
            if (p != null && p != owner && !p.IsDead)
            {
                others.Add(p);
            }
        });
        // With no other living player, the voice stays where the game put it.
        if (others.Count == 0)
        {
            return null;
        }
        // Sorting by Index makes the order independent of the registry's iteration order.
        others.Sort((x, y) => x.Index.CompareTo(y.Index));
        // Example: with an id of 7 and three other players, 7 % 3 = 1, so the player with the
        // second-lowest Index becomes the decoy.
        return others[(int)(effect.Object.Id.Raw % (uint)others.Count)];
    }
}
