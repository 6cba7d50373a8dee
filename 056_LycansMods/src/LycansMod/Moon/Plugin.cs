using BepInEx;
using BepInEx.Configuration;
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Moon
{
    /// <summary>
    /// Lycans Moon : un vrai cycle lunaire — la lune change chaque nuit (8 phases du mois
    /// lunaire, de nouvelle lune à pleine lune), et la nouvelle lune plonge le village dans le
    /// noir (presque aucune lumière naturelle, les lanternes comptent vraiment). L'état
    /// (la phase) tourne sur le carrier partagé, répliqué à tous.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.moon";
        public const string Name = "Lycans Moon";
        public const string Version = "1.0.0";
        public const string Status = "test";

        // Priorité du passage de phase à la tombée de la nuit.
        private const int NightPriority = 15;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _phase;
        private static ConfigEntry<int> _darkness;

        private int _announced = -1;

        private static MoonState State
        {
            get { return ModNetworkHub.Carrier?.GetComponent<MoonState>(); }
        }

        // Phase répliquée (-1 s'il n'y a pas de lune à afficher).
        private static int Current
        {
            get
            {
                MoonState state = State;
                // Only a disabled mod, a missing carrier or an invalid network object gives -1;
                // any valid state returns the replicated phase.
                return _enabled != null && _enabled.Value && state != null && state.Object != null && state.Object.IsValid
                    ? state.Phase
                    : -1;
            }
        }

        private void Awake()
        {
            Log.Use(Logger);
            if (!DevMode.Guard(this, Name, Status)) return;
            _enabled = Config.Bind("Général", "Active", false,
                "Désactivé par défaut (nouveau mod).");
            _phase = Config.Bind("Général", "Phase", 4,
                "Phase actuelle (0 = nouvelle lune … 4 = pleine lune … 7) : avance d'une à chaque nuit, gardée d'une partie à l'autre.");
            _darkness = Config.Bind("Général", "ObscuriteNouvelleLunePourcent", 75,
                "Obscurité de la nuit à la nouvelle lune (0 = comme une nuit normale, 100 = presque noir) ; moindre aux autres phases.");
            ModRegistry.Register(Guid, "world:moon");
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("world", "Un vrai cycle lunaire : la lune change chaque nuit, et la nouvelle lune plonge le village dans le noir.")
                .Wiki(
                    "<b>Monde</b> · avec <b>Lycans Weather</b>\n" +
                    "La <b>lune</b> change de phase <b>chaque nuit</b> (8 phases), et le cycle continue d'une partie à l'autre.\n" +
                    "• <b>Pleine lune</b> : nuit claire.\n" +
                    "• <b>Nouvelle lune</b> : nuit noire, presque aucune lumière, les lanternes comptent vraiment.\n" +
                    "La phase est annoncée à la tombée de la nuit.")
                .AddInt("Obscurité à la nouvelle lune (%)", () => _darkness.Value, v => _darkness.Value = v, 0, 100)
                .AddChoice("Phase actuelle", MoonHooks.Labels, () => Mathf.Clamp(_phase.Value, 0, 7), v => SetPhase(v));
            ModConfigPanel.EnsureInstalled();
            ModNetworkHub.Register<MoonState>();
            MoonHooks.Publish(() => Current, () =>
            {
                int phase = Current;
                // Without a phase there is no extra darkness.
                if (phase < 0) return 0f;
                // Pleine lune : pas d'obscurité ; nouvelle lune : toute l'obscurité réglée.
                return Mathf.Clamp01(_darkness.Value / 100f) * Mathf.Pow(1f - MoonHooks.Illumination(phase), 1.5f);
            });
            LightingRules.OnNightChanged(NightPriority, Name, ctx =>
            {
                // La lune « passe » à la tombée de la nuit (phase suivante, cycle de 8) — le serveur.
                if (ctx.IsServer && ctx.IsNightTime && _enabled.Value && GameManager.LocalGameState != GameState.EGameState.Pregame)
                {
                    SetPhase((_phase.Value + 1) % 8);
                }
            });
            AdminCommands.Register("Lune", "Nouvelle lune", () => SetPhase(0));
            AdminCommands.Register("Lune", "Pleine lune", () => SetPhase(4));
            AdminCommands.Register("Lune", "Phase suivante", () => SetPhase((_phase.Value + 1) % 8));
            Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}, phase={MoonHooks.Labels[Mathf.Clamp(_phase.Value, 0, 7)]}).");
        }

        private static void SetPhase(int phase)
        {
            // Double modulo keeps negative inputs in 0..7; for example -1 becomes 7.
            phase = ((phase % 8) + 8) % 8;
            // The config value is written first so the phase persists across games even when no
            // network state exists yet.
            _phase.Value = phase;
            MoonState state = State;
            if (state != null && state.Object != null && state.Object.IsValid && state.Object.HasStateAuthority)
            {
                // Stored is the phase plus 1 because 0 is reserved for no phase set.
                state.Stored = phase + 1;
            }

            Log.Info("[Moon] Phase : " + MoonHooks.Labels[phase] + ".");
        }

        private void Update()
        {
            // Le serveur ré-affirme la phase de la config ; la phase est annoncée à la tombée
            // de la nuit.
            MoonState state = State;
            if (state == null || state.Object == null || !state.Object.IsValid)
            {
                return;
            }

            // The authority re-asserts the config phase every frame, so a fresh carrier or a
            // config edit converges without an RPC.
            if (state.Object.HasStateAuthority && state.Stored != _phase.Value + 1)
            {
                state.Stored = Mathf.Clamp(_phase.Value, 0, 7) + 1;
            }

            int phase = Current;
            // During pregame the current phase is marked as already announced, so the first night
            // only toasts if the phase changes.
            if (GameManager.LocalGameState == GameState.EGameState.Pregame)
            {
                _announced = phase;
                return;
            }

            // Each phase is announced once per change and only at night; clients each toast from
            // their own replicated value.
            if (phase >= 0 && phase != _announced && GameManager.LocalGameState == GameState.EGameState.Play)
            {
                _announced = phase;
                ModToast.Show("Cette nuit : <b>" + MoonHooks.Labels[phase] + "</b>", 6f);
            }
        }
    }
}
