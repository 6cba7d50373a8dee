using BepInEx;
using BepInEx.Configuration;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.FreezeTime;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "lycans.freezetime";
    public const string Name = "Lycans Freeze Time";
    public const string Version = "1.0.0";
    public const string Status = "test";

    /// <summary>Identifiant de ce mod auprès d'EventLock, exclu de la recherche d'un autre
    /// grand événement actif.</summary>
    private const string Self = "freeze-time";
    private static ConfigEntry<bool> _enabled = null!;
    private static ConfigEntry<bool> _freezeOnEvents = null!;
    private static ConfigEntry<int> _speed = null!;
    /// <summary>
    /// The Pause-key freeze and the event freeze are kept apart, and either one makes Factor 0.
    /// </summary>
    private static bool _frozen;
    private static bool _eventFrozen;

    /// <summary>Avance réelle appliquée au TimeOfDay entre deux FixedUpdateNetwork : 0 (figé) à
    /// 10x la vitesse normale (1000 %).</summary>
    private static float Factor => (_frozen || _eventFrozen) ? 0f : Mathf.Clamp(_speed.Value, 0, 1000) / 100f;

    private void Awake()
    {
        Log.Use(Logger);
        if (!DevMode.Guard(this, Name, Status)) return;
        _enabled = Config.Bind("Général", "Active", true, "Activé par défaut (période d'Halloween).");
        _speed = Config.Bind("Général", "VitessePourcent", 100,
            "Vitesse de l'horloge jour / nuit (100 = normale, 0 = figée).");
        _freezeOnEvents = Config.Bind("Général", "FigerPendantEvenements", true,
            "Horloge figée pendant toute la durée d'un grand événement (Bête, Ka Maudite, Chasse sauvage).");
        ModRegistry.Register(Guid, new[] { "rule:freezetime" });
        ModConfigRegistry.RegisterMod(Name,
                () => _enabled.Value, v => _enabled.Value = v)
            .Chapter("rules", "Le temps s'arrête pendant les grands événements ; vitesse de l'horloge réglable.")
            .Wiki("<b>Règle</b> · hôte\n" +
                  "• Pendant un <b>grand événement</b> (Bête du Nécromancien, Ka Maudite, Chasse " +
                  "sauvage), l'<b>horloge jour / nuit est figée</b> : la nuit ne s'écoule pas tant " +
                  "qu'il dure.\n" +
                  "• <b>Vitesse</b> de l'horloge réglable (100 % = normale, 0 % = figée, jusqu'à " +
                  "1000 %).")
            .AddBool("Figer pendant les événements",
                () => _freezeOnEvents.Value, v => _freezeOnEvents.Value = v,
                "Bête, Ka Maudite, Chasse sauvage.")
            .AddInt("Vitesse (%)",
                () => _speed.Value, v => _speed.Value = v, 0, 1000, "100 = normale, 0 = figée.");
        ModConfigPanel.EnsureInstalled();
        // orig d'abord (il avance l'horloge), puis on remet à l'échelle l'avance de la frame :
        // le TimeOfDay devient avant + avance × Factor. À Factor 1 (normale), le temps suit
        // l'horloge vanilla sans toucher au TimeOfDay.
        On.LightingManager.FixedUpdateNetwork += (orig, self) =>
        {
            // Seul l'hôte (autorité du TimeOfDay) scelle l'horloge ; Object ==, pas ?., Runner est
            // Object Unity.
            bool active = _enabled.Value && self.Runner != null && self.Runner.IsServer &&
                          !self.IsTransition;
            // Runs before orig so that Factor already reflects the event state for this tick.
            if (active) EventFreeze();
            float before = active ? self.TimeOfDay : 0f;
            orig(self);
            // Checked again after orig, which can start a transition. At Factor 1 the vanilla
            // value is kept as is.
            if (!active || self.IsTransition || Mathf.Approximately(Factor, 1f)) return;
            // Repeat turns a wrap past midnight into a small positive step: before 23.9 and after
            // 0.1 give 0.2.
            float delta = Mathf.Repeat(self.TimeOfDay - before, 24f);
            // Avance nulle ou de plus d'une heure : saut de l'horloge, on n'y touche pas.
            if (delta <= 0f || delta > 1f) return;
            // Scaled step, wrapped to 0–24: at Factor 2, 23.9 + 0.2 × 2 = 24.3 becomes 0.3. At
            // Factor 0 the clock goes back to before.
            self.TimeOfDay = Mathf.Repeat(before + delta * Factor, 24f);
        };
        Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}).");
    }

    /// <summary>Fige l'horloge tant qu'un autre grand événement est actif dans EventLock (si
    /// l'option est cochée). N'agit que sur les bascules, pour ne journaliser qu'une fois.</summary>
    private static void EventFreeze()
    {
        string? other = _freezeOnEvents.Value ? EventLock.OtherActive(Self) : null;
        bool want = other != null;
        if (want == _eventFrozen) return;
        _eventFrozen = want;
        Log.Info(want ? $"[FreezeTime] {other} : temps figé."
            : "[FreezeTime] Événement terminé : le temps reprend.");
    }

    private void Update()
    {
        // _enabled is null when DevMode.Guard stopped Awake before binding, yet Update still runs.
        if (_enabled == null || !_enabled.Value || !DevMode.Enabled) return;
        bool modifier = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        if (Input.GetKeyDown(KeyCode.Pause))
        {
            _frozen = !_frozen;
            Show(_frozen ? "Temps FIGÉ" : "Temps repris");
        }
        else if (modifier && Input.GetKeyDown(KeyCode.KeypadPlus))
        {
            // Max(1) lets doubling leave 0: 0 becomes 2, and 600 is clamped to 1000.
            _speed.Value = Mathf.Clamp(Mathf.Max(1, _speed.Value) * 2, 1, 1000);
            Show($"Vitesse du temps : {_speed.Value} %");
        }
        else if (modifier && Input.GetKeyDown(KeyCode.KeypadMinus))
        {
            // Integer halving floors at 1, so this key never reaches 0: 3 becomes 1.
            _speed.Value = Mathf.Max(1, _speed.Value / 2);
            Show($"Vitesse du temps : {_speed.Value} %");
        }
        else if (modifier && Input.GetKeyDown(KeyCode.Keypad0))
        {
            _speed.Value = 100;
            // This also lifts the Pause freeze. An event freeze stays until the event ends.
            _frozen = false;
            Show("Vitesse du temps normale");
        }
    }

    private static void Show(string text)
    {
        NetworkRunnerHost(out bool host);
        ModToast.Show(text + (host ? "" : " (sans effet : seul l'hôte règle le temps)"), 2.5f);
        Log.Info($"[FreezeTime] {text}.");
    }

    private static void NetworkRunnerHost(out bool host)
    {
        var runner = GameManager.Instance != null ? GameManager.Instance.Runner : null;
        // A missing runner counts as host, so outside a session no "no effect" note is added.
        host = runner == null || runner.IsServer;
    }
}
