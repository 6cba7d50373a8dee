using BepInEx;
using BepInEx.Configuration;
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.FaimDeLoupPotion
{
    // ════ La potion ════
    // Pendant l'effet, la faim du buveur baisse plus vite ; à zéro, il meurt comme d'habitude.
    // Tout part de l'autorité de l'hôte : seule la simulation qui a l'autorité d'état
    // calcule la faim et la mort.

    /// <summary>
    /// The effect rides the game's existing effect pipeline (a network object carrying a
    /// running timer): the game applies it to a player and counts it down,
    /// with no new network plumbing and no change on the base game's side.
    /// </summary>
    [NetworkBehaviourWeaved(3)]
    public sealed class FaimDeLoupEffect : CustomEffect
    {
        protected override string TranslateKey { get { return "DUCK_EFFECT_FAIM_DE_LOUP"; } }
        protected override Color EffectColor { get { return new Color(0.75f, 0.4f, 0.15f); } }
        protected override EffectType Kind { get { return EffectType.Negative; } }
        protected override float DefaultDuration { get { return 30f; } }
    }

    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.potion.faim-de-loup";
        public const string Name = "Lycans Potion Faim de loup";
        public const string Version = "1.0.1";
        public const string Status = "stable";

        static ConfigEntry<bool> _enabled;
        static ConfigEntry<int> _duration;
        static ConfigEntry<float> _factor;

        void Awake()
        {
            Log.Use(Logger);
            if (!DevMode.Guard(this, Name, Status)) { return; }

            _enabled = Config.Bind("Général", "Active", false, "Désactivé par défaut (nouvelle potion).");
            _duration = Config.Bind("Général", "DureeSecondes", 30, "");
            _factor = Config.Bind("Général", "Multiplicateur", 2f, "La faim baisse ce nombre de fois plus vite.");

            Translations.Add("DUCK_EFFECT_FAIM_DE_LOUP", "Faim de loup", "Ravenous", "Bärenhunger", "Hambre voraz", "Kurt açlığı", "Fame da lupo");
            ModRegistry.Register(Guid, "potion:faim-de-loup");

            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("potions", "La faim du buveur baisse deux fois plus vite.").Wiki("<b>Potion</b> · négative\nPendant l'effet, la <b>faim</b> du buveur baisse <b>plus vite</b> (deux fois plus vite par défaut). Pense à manger !\n• Multiplicateur réglable.")
                .AddInt("Durée (s)", () => _duration.Value, v => _duration.Value = v, 1, 120)
                .AddFloat("Faim (×)", () => _factor.Value, v => _factor.Value = v, 1f, 5f, "La faim baisse ce nombre de fois plus vite.");
            ModConfigPanel.EnsureInstalled();

            // The effect rides the game's own effect pipeline; nothing base-game is changed.
            CustomEffects.Define("FaimDeLoupEffect", typeof(FaimDeLoupEffect), () => _enabled.Value, () => _duration.Value);

            On.PlayerController.FixedUpdateNetwork += (orig, self) =>
            {
                // Authority decides: only the simulation with state authority drains and kills.
                bool authority = self != null && self.Object != null && self.Object.HasStateAuthority && !self.IsDead;
                // Hunger is read only when this side will act on it; otherwise before stays 0 and
                // is unused.
                bool effective = authority && Active(self);
                float before = effective ? self.Hunger : 0f;

                // The game runs its own drain first; the extra drain is derived from what this
                // tick actually removed.
                orig(self);

                // A player the game killed during orig is left alone, so no second kill is sent.
                if (!effective || self.IsDead) { return; }
                float lost = before - self.Hunger;
                // A tick that raised or kept hunger, for example from eating, gets no extra drain.
                if (lost <= 0f) { return; }

                // Taking the tick's drain again, scaled, makes hunger fall at `factor` times its base rate.
                self.Hunger = Mathf.Max(0f, self.Hunger - lost * (Mathf.Max(1f, _factor.Value) - 1f));

                // At zero it dies, as vanilla does. An alchemist is left at a quarter instead of dying.
                if (self.Hunger <= 0f && self.Object != null && self.Object.HasStateAuthority)
                {
                    // Example: with factor 2 and a tick drain of 0.01, hunger drops 0.02 in total;
                    // when that reaches zero an Alchemist is reset to 0.25 and survives.
                    if (self.Role == PlayerController.PlayerRole.Alchemist)
                    {
                        self.Hunger = 0.25f;
                    }
                    else
                    {
                        // Only the state-authority side reaches here, so a single kill is issued
                        // per death.
                        self.Rpc_Kill(PlayerRef.None);
                    }
                }
            };

            // The hook is installed even when the potion is disabled; Active keeps it inert while
            // no effect runs.
            Logger.LogInfo(Name + " " + Version + " chargé (actif=" + _enabled.Value + ").");
        }

        // Reads through the shared effect pipeline: no knowledge of the definition's name is needed.
        static bool Active(PlayerController player)
        {
            // The lookup uses the live list of the exact type, so only FaimDeLoupEffect instances
            // count.
            return CustomEffect.IsActiveFor<FaimDeLoupEffect>(player);
        }
    }
}
