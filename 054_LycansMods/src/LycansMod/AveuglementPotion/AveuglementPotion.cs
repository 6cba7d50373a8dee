// LycansMod.AveuglementPotion — Potion de l'Aveuglement
// ----------------------------------------------------
// Le buveur ne voit plus qu'un PETIT CERCLE au centre de l'écran, le reste est noir.
//
// Le joueur qui boit le sait ; les autres ne voient rien de particulier.
//
// RÉGLAGES
//     Active = false            désactivée par défaut (nouvelle potion)
//     DureeSecondes = 15        durée de l'effet
//     VisionPourcent = 25       taille du cercle visible, en % de l'écran

using BepInEx;
using BepInEx.Configuration;
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.AveuglementPotion
{
    [NetworkBehaviourWeaved(3)]
    public sealed class AveuglementEffect : CustomEffect
    {
        protected override string TranslateKey { get { return "DUCK_EFFECT_AVEUGLEMENT"; } }
        protected override Color EffectColor { get { return new Color(0.15f, 0.15f, 0.2f); } }
        protected override EffectType Kind { get { return EffectType.Negative; } }
        protected override float DefaultDuration { get { return 15f; } }
    }

    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid    = "lycans.potion.aveuglement";
        public const string Name    = "Lycans Potion Aveuglement";
        public const string Version = "1.0.0";
        public const string Status  = "stable";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _duration;
        private static ConfigEntry<int> _vision;

        private void Awake()
        {
            Log.Use(Logger);
            // When the guard refuses, nothing below runs and the config entries stay null, so
            // Active and OnGUI must not be reached.
            if (!DevMode.Guard(this, Name, Status)) return;

            _enabled  = Config.Bind("Général", "Active",        false, "Désactivé par défaut (nouvelle potion).");
            _duration = Config.Bind("Général", "DureeSecondes", 15,    "");
            _vision   = Config.Bind("Général", "VisionPourcent", 25,    "Taille du cercle encore visible (% de l'écran).");

            Translations.Add("DUCK_EFFECT_AVEUGLEMENT",
                fr: "Aveuglement", en: "Blindness", de: "Blindheit",
                es: "Ceguera",     tr: "Körlük",    it: "Cecità");

            ModRegistry.Register(Guid, new[] { "potion:aveuglement" });
            ModConfigRegistry.RegisterMod(Name, () => _enabled.Value, v => _enabled.Value = v)
                .Chapter("potions", "La vision du buveur se réduit à un petit cercle.")
                .Wiki("<b>Potion</b> · négative\n" +
                    "Le buveur ne voit plus qu'un <b>petit cercle</b> au centre de l'écran, le reste est noir.\n" +
                    "• La taille du cercle est réglable.\n" +
                    "• Les autres joueurs ne voient rien de particulier.")
                .AddInt("Durée (s)", () => _duration.Value, v => _duration.Value = v, 1, 120)
                .AddInt("Vision restante (%)", () => _vision.Value, v => _vision.Value = v, 5, 80,
                    "Taille du cercle encore visible au centre de l'écran.");
            ModConfigPanel.EnsureInstalled();

            // The enabled flag and duration are passed as lambdas, so later config edits are read
            // at use time rather than frozen here.
            CustomEffects.Define("AveuglementEffect", typeof(AveuglementEffect),
                () => _enabled.Value,
                () => _duration.Value);

            Logger.LogInfo($"{Name} {Version} chargé (actif={_enabled.Value}).");
        }

        private static bool Active(PlayerController player)
        {
            return CustomEffect.IsActiveFor<AveuglementEffect>(player);
        }

        // ------------------------------------------------------------
        // TEXTURE
        // ------------------------------------------------------------

        private Texture2D _mask;
        private int _maskVision = -1;

        /// Transparence d'UNE texture qui couvre tout l'écran : 0 au centre, noire à l'extérieur
        /// du cercle, avec un bord flou pour ne pas avoir de ligne nette.
        private void BuildMask()
        {
            // The value used is remembered so that OnGUI can detect a later change to the setting
            // and rebuild.
            _maskVision = _vision.Value;
            // Clamp keeps edge texels from repeating onto the opposite side when the texture is
            // stretched.
            if (_mask == null) { _mask = new Texture2D(256, 256, TextureFormat.RGBA32, false); _mask.wrapMode = TextureWrapMode.Clamp; }

            const float textureSize = 256f;
            // La texture est dessinée 1,5 fois plus grande que l'écran : le pourcentage est
            // ramené à sa taille.
            float outer = Mathf.Clamp01(_vision.Value / 100f / 1.5f) * (textureSize / 2f);
            // The fade band is 0.08 × 256 ≈ 20.5 texels wide beyond the clear radius, whatever the
            // vision setting.
            float feather = outer + textureSize * 0.08f; // bord doux

            Color32[] pixels = new Color32[(int)(textureSize * textureSize)];
            for (int y = 0; y < textureSize; y++)
                for (int x = 0; x < textureSize; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(textureSize / 2f, textureSize / 2f));
                    // InverseLerp clamps, so pixels inside outer stay fully transparent and those
                    // past feather are fully black.
                    float t = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(outer, feather, d)); // 0 au centre, 255 autour
                    pixels[(int)(y * textureSize + x)] = new Color32(0, 0, 0, (byte)(255 * t));
                }
            _mask.SetPixels32(pixels);
            _mask.Apply();
        }

        // ------------------------------------------------------------
        // AFFICHAGE
        // ------------------------------------------------------------

        private void OnGUI()
        {
            // Seulement à l'image d'affichage : OnGUI est rappelé à chaque événement.
            if (Event.current.type != EventType.Repaint) return;
            PlayerController local = PlayerController.Local;
            // Dead players and anyone without a running blindness effect see nothing drawn.
            if (local == null || local.IsDead || !Active(local)) return;

            // Reconstruite seulement quand le réglage de vision change, pas à chaque image.
            if (_mask == null || _maskVision != _vision.Value) BuildMask();

            // At 1920×1080 the square is 2880 pixels wide, centred, so it overhangs every edge and
            // the corners stay black.
            float outer = Mathf.Max(Screen.width, Screen.height) * 1.5f; // marge pour ne rien laisser voir dans les coins
            GUI.DrawTexture(new Rect((Screen.width - outer) / 2f, (Screen.height - outer) / 2f, outer, outer), _mask);
        }
    }

    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.AveuglementPotion";
        public const string PLUGIN_NAME = "LycansMod.AveuglementPotion";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
