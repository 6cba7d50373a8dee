/*
 * Sets up the bat swarms mod when BepInEx loads it. Awake binds the host's settings, moves an old
 * shoo key over and registers the mod, its panel entries, the BatState network type and three
 * admin commands, then installs Bats on the plugin's object. The static properties read those
 * entries with clamps and fall back to defaults while an entry is unbound. ServerBatHit applies
 * the dangerous impact on the host by draining hunger, with a floor for wolves and death for a
 * villager whose gauge empties.
 */
using BepInEx;
using BepInEx.Configuration;
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.BatsMod;

// Bat swarms over the village at night, the same for every player. The host's
// settings rule; they are registered in the shared config panel, and the host
// gets admin commands to trigger a swoop or a berserk.
[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "lycans.bats";
    public const string Name = "Lycans Bats";
    public const string Version = "1.0.2";

    /// <summary>
    /// Passed to DevMode.Guard with Name; if the guard returns false, Awake stops before any
    /// setting is bound.
    /// </summary>
    public const string Status = "test";

    private static ConfigEntry<bool>? _bats;
    private static ConfigEntry<bool>? _onlyHalloween;
    private static ConfigEntry<bool>? _batSwoops;
    private static ConfigEntry<bool>? _berserk;
    private static ConfigEntry<int>? _batSwarms;
    private static ConfigEntry<int>? _batsPerSwarm;
    private static ConfigEntry<int>? _batImpact;
    private static ConfigEntry<int>? _batDamage;
    private static ConfigEntry<int>? _berserkDuration;
    private static ConfigEntry<int>? _berserkDamage;
    private static ConfigEntry<float>? _berserkEvery;
    private static ConfigEntry<KeyCode>? _shooKey;

    /// <summary>
    /// While an entry is null, as when Awake stopped at the guard, each property returns a default.
    /// BatsOn then reads false, so the swarms stay off, while OnlyHalloween, BatSwoops and
    /// BerserkOn read true.
    /// </summary>
    public static bool BatsOn => _bats != null && _bats.Value;
    public static bool OnlyHalloween => _onlyHalloween == null || _onlyHalloween.Value;
    public static KeyCode ShooKey => _shooKey == null ? KeyCode.H : _shooKey.Value;
    public static bool BatSwoops => _batSwoops == null || _batSwoops.Value;
    /// <summary>
    /// Clamped to the network slot count, so a stored 12 gives 8, the number of swarm slots
    /// BatState has.
    /// </summary>
    public static int BatSwarms => _batSwarms == null ? 3 : Mathf.Clamp(_batSwarms.Value, 0, BatState.MaxSwarms);
    public static int BatsPerSwarm => _batsPerSwarm == null ? 6 : _batsPerSwarm.Value;
    /// <summary>
    /// 0 is cosmetic, 1 light and 2 dangerous; only 2 lets ServerBatHit drain hunger.
    /// </summary>
    public static int BatImpact => _batImpact == null ? 1 : Mathf.Clamp(_batImpact.Value, 0, 2);
    public static int BatDamage => _batDamage == null ? 8 : Mathf.Clamp(_batDamage.Value, 0, 100);
    public static bool BerserkOn => _berserk == null || _berserk.Value;
    /// <summary>
    /// Never below half a minute, so a stored 0 reads as 0.5.
    /// </summary>
    public static float BerserkEvery => _berserkEvery == null ? 4f : Mathf.Max(0.5f, _berserkEvery.Value);
    /// <summary>
    /// The stored seconds are clamped to 5–120 and then widened to float, so 200 reads as 120f.
    /// </summary>
    public static float BerserkDuration => _berserkDuration == null ? 25f : Mathf.Clamp(_berserkDuration.Value, 5, 120);
    public static int BerserkDamage => _berserkDamage == null ? 12 : Mathf.Clamp(_berserkDamage.Value, 0, 100);

    void Awake()
    {
        Log.Use(Logger);
        if (!DevMode.Guard(this, Name, Status)) return;

        _bats = Config.Bind("Général", "Active", true,
            "Nuées de chauves-souris (réglages de l'hôte).");
        _onlyHalloween = Config.Bind("Général", "SeulementHalloween", true,
            "Seulement pendant la saison Halloween (mod Lycans Halloween) ; sinon toutes les nuits.");
        _batSwarms = Config.Bind("Nuées", "Nombre", 3,
            "Nombre de nuées sur la carte (0-8).");
        _batsPerSwarm = Config.Bind("Nuées", "ParNuée", 6,
            "Chauves-souris par nuée (1-20).");
        _batSwoops = Config.Bind("Nuées", "Piqués", true,
            "Une nuée pique de temps en temps sur un joueur proche.");
        _batImpact = Config.Bind("Impact", "Niveau", 1,
            "Quand une nuée traverse un joueur : 0 cosmétique, 1 léger (écran, cris), 2 dangereux (perte d'endurance).");
        _batDamage = Config.Bind("Impact", "Dégâts", 8,
            "Impact dangereux : endurance perdue à chaque passage (% du maximum).");
        _berserk = Config.Bind("Berserk", "Actif", true,
            "Parfois, une nuée devient folle : rouge, rapide, elle attaque tout le monde sans distinction.");
        _berserkEvery = Config.Bind("Berserk", "ToutesLes", 4f,
            "Minutes en moyenne entre deux berserks d'une même nuée.");
        _berserkDuration = Config.Bind("Berserk", "Durée", 25,
            "Durée d'un berserk (secondes).");
        _berserkDamage = Config.Bind("Berserk", "Dégâts", 12,
            "Impact dangereux, en berserk : endurance perdue à chaque passage (% du maximum).");
        _shooKey = Config.Bind("Touches", "Chasser", KeyCode.H,
            "Chasser une nuée proche (geste des bras). Un coup de fusil ou un fumigène les fait fuir aussi.");
        // The shoo key moved from G to H: an old config is moved over once.
        var _keyMoved = Config.Bind("Touches", "ToucheChasserDeplacee", false,
            "Interne : l'ancienne touche G a été remplacée par H.");
        // The flag makes the move run once: after that, a player who deliberately picks G again
        // keeps it.
        if (!_keyMoved.Value)
        {
            if (_shooKey.Value == KeyCode.G) _shooKey.Value = KeyCode.H;
            _keyMoved.Value = true;
        }

        ModRegistry.Register(Guid, "world:bats");
        // These getters and setters use the entries bound just above, so the panel and the config
        // file share one value. The AddInt bounds for swarms match the BatSwarms clamp.
        ModConfigRegistry.RegisterMod(
                Name,
                () => _bats.Value,
                v => _bats.Value = v)
            .Chapter("world", "Des nuées de chauves-souris qui hantent les nuits du village.")
            .Wiki(
                "<b>Monde</b> · pack <b>Halloween</b>\n" +
                "Des <b>nuées de chauves-souris</b> volent au-dessus du village la nuit : les mêmes pour tous. Elles piquent parfois sur un joueur, et certaines deviennent <b>berserk</b> : rouges, rapides, elles attaquent tout le monde, loups compris.\n" +
                "• <b>Chasser</b> : touche H près d'une nuée (en berserk : 3 gestes pour la calmer).\n" +
                "• Un <b>coup de fusil</b> ou un <b>fumigène</b> fait fuir toutes les nuées proches.\n" +
                "• Impact réglable : cosmétique, léger (ailes devant les yeux) ou dangereux (perte d'endurance).\n" +
                "Par défaut, seulement pendant la saison <b>Halloween</b>.")
            .AddBool("Seulement pendant Halloween", () => _onlyHalloween.Value,
                v => _onlyHalloween.Value = v)
            .AddInt("Nuées", () => _batSwarms.Value, v => _batSwarms.Value = v, 0, BatState.MaxSwarms)
            .AddInt("Chauves-souris par nuée", () => _batsPerSwarm.Value,
                v => _batsPerSwarm.Value = v, 1, 20)
            .AddChoice("Impact", new[] { "Cosmétique", "Léger", "Dangereux" },
                () => Mathf.Clamp(_batImpact.Value, 0, 2), v => _batImpact.Value = v)
            .AddBool("Berserk", () => _berserk.Value, v => _berserk.Value = v)
            .AddFloat("Berserk toutes les (min)", () => _berserkEvery.Value,
                v => _berserkEvery.Value = v, 0.5f, 20f);

        ModConfigPanel.EnsureInstalled();
        // BatState is registered with the network hub and the sounds are loaded before
        // Bats.Install attaches to this plugin's GameObject.
        ModNetworkHub.Register<BatState>();
        AudioBank.LoadEmbedded(typeof(Plugin).Assembly);
        Bats.Install(gameObject);

        // Admin commands under the Chauves-souris heading.
        AdminCommands.Register("Chauves-souris", "Piqué maintenant", Bats.SwoopNow);
        AdminCommands.Register("Chauves-souris", "Berserk maintenant", Bats.BerserkNow);
        // Flips the same Active entry that the panel's main switch and BatsOn read.
        AdminCommands.Register("Chauves-souris", "Activer / couper", () => _bats.Value = !_bats.Value);

        Logger.LogInfo($"{Name} {Version} chargé (actif={_bats.Value}, seulement Halloween={_onlyHalloween.Value}).");
    }

    // Dangerous impact, host-side: a swarm passing through a player costs hunger.
    // A wolf never drops below a small floor; a villager whose gauge empties dies.
    internal static void ServerBatHit(PlayerController player, bool berserk)
    {
        // Nothing happens for a missing or dead player, or unless the impact level is 2.
        if (player == null || player.IsDead || BatImpact < 2) return;
        var damage = (berserk ? BerserkDamage : BatDamage) / 100f * GameManager.Instance.MaxHunger;
        if (damage <= 0f) return;
        if (player.IsWolf)
        {
            // A wolf at 5 hunger hit for 8 is left at 0.25, so the bats alone never empty a wolf's
            // gauge.
            player.Hunger = Mathf.Max(player.Hunger - damage, 0.25f);
        }
        else
        {
            player.Hunger = Mathf.Max(player.Hunger - damage, 0f);
            // A villager at 5 hit for 8 is set to 0 and killed through the kill RPC with no player
            // as the source.
            if (player.Hunger <= 0f) player.Rpc_Kill(PlayerRef.None);
        }

        // The amount is logged rounded to a whole number.
        Log.Info($"[Bats] Chauves-souris{(berserk ? " (berserk)" : "")} : {player.PlayerData.Username} perd {damage:0} d'endurance.");
    }
}

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "LycansMod.Bats";
    public const string PLUGIN_NAME = "LycansMod.Bats";
    public const string PLUGIN_VERSION = "1.0.0";
}
