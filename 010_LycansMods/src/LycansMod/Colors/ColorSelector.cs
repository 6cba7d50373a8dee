/*
 * Keeps each player's chosen colour and disguise colour in networked integer slots on a shared
 * carrier object, and draws them on every client. A key press or an appearance request on the
 * local client sends a "colors.set" action request. Its handler calls SetColor, which writes only
 * where the ColorState has state authority, so clients change colours only through that request.
 * Every frame, Update puts the shown colour (disguise, else chosen, else the player's index) on
 * the villager mesh and glow, and the chosen colour on the player-list border. The last pick is
 * saved in config and requested again once for each new ColorState.
 */
using System;
using Fusion;
using UnityEngine;
using LycansMods.Shared;

namespace LycansMod.Colors
{
    // Host-authoritative colour slots. The first MaxPlayers words hold each
    // player's chosen colour, the next MaxPlayers the disguise colour. Values
    // are stored as palette index + 1, so 0 means "no override".
    [NetworkBehaviourWeaved(ColorState.MaxPlayers * 2)]
    public sealed class ColorState : NetworkBehaviour
    {
        /// <summary>
        /// Sets the weaved size of 32 * 2 = 64 ints, so player 3's disguise is word 35.
        /// </summary>
        public const int MaxPlayers = 32;

        public unsafe int GetRaw(int playerIndex)
        {
            // An out-of-range index reads as 0, the "no override" value, so callers fall back to
            // defaults.
            if (playerIndex < 0 || playerIndex >= MaxPlayers) return 0;
            return NetworkedWeaving.GetInt(Ptr, playerIndex);
        }

        public unsafe void SetRaw(int playerIndex, int raw)
        {
            // An out-of-range write is silently dropped.
            if (playerIndex < 0 || playerIndex >= MaxPlayers) return;
            NetworkedWeaving.SetInt(Ptr, playerIndex, raw);
        }

        public unsafe int GetDisguiseRaw(int playerIndex)
        {
            if (playerIndex < 0 || playerIndex >= MaxPlayers) return 0;
            // Disguise slots start MaxPlayers words in, after all the chosen-colour slots.
            return NetworkedWeaving.GetInt(Ptr, MaxPlayers + playerIndex);
        }

        public unsafe void SetDisguiseRaw(int playerIndex, int raw)
        {
            if (playerIndex < 0 || playerIndex >= MaxPlayers) return;
            NetworkedWeaving.SetInt(Ptr, MaxPlayers + playerIndex, raw);
        }
    }

    [BepInEx.BepInPlugin("lycans.colors", "Lycans Colors", "1.1.0")]
    public class Plugin : BepInEx.BaseUnityPlugin
    {
        public const string Guid = "lycans.colors";
        public const string Name = "Lycans Colors";
        public const string Version = "1.1.0";
        public const string Status = "stable";
        /// <summary>
        /// The sender (Request) and the handler (Register) must use the same action name.
        /// </summary>
        private const string SetAction = "colors.set";

        private BepInEx.Configuration.ConfigEntry<bool> _switcher;
        private BepInEx.Configuration.ConfigEntry<KeyCode> _next;
        private BepInEx.Configuration.ConfigEntry<KeyCode> _previous;
        private BepInEx.Configuration.ConfigEntry<int> _preferred;
        /// <summary>
        /// The ColorState instance that already had the preferred colour requested, so a new
        /// instance triggers one new request.
        /// </summary>
        private ColorState _restoredFor;

        /// <summary>
        /// Looked up again on each access; this is null while there is no carrier or component, and
        /// every caller checks for that.
        /// </summary>
        private static ColorState State => ModNetworkHub.Carrier?.GetComponent<ColorState>();

        private void Awake()
        {
            Log.Use(Logger);
            // When the guard fails, setup stops here and nothing is bound or registered.
            if (!DevMode.Guard(this, Name, Status)) return;

            _switcher = Config.Bind("Sélecteur", "Active", true,
                "Changer de couleur avant la partie (activé par défaut, comme l'ancien modpack).");
            _next = Config.Bind("Sélecteur", "CouleurSuivante", KeyCode.PageUp, "");
            _previous = Config.Bind("Sélecteur", "CouleurPrecedente", KeyCode.PageDown, "");
            // Negative means no preference, so RestorePreferred skips it.
            _preferred = Config.Bind("Préférences", "MaCouleur", -1, "Dernière couleur choisie, reprise à chaque partie (-1 = aucune).");

            ModRegistry.Register(Guid, "players:colors");
            ModConfigRegistry.RegisterMod(Name, () => _switcher.Value, v => _switcher.Value = v)
                .Chapter("players", "Choisir sa couleur avant la partie (Page précédente / Page suivante).")
                .Wiki("<b>Joueurs</b> · <b>Difficulté :</b> facile\nAvant la partie, <b>Page précédente / Page suivante</b> pour changer ta couleur, vue par tous. Ton dernier choix est repris à la partie suivante.");
            ModConfigPanel.EnsureInstalled();

            ModNetworkHub.Register<ColorState>();

            PlayerColors.PublishImplementation(GetColor, SetColor, PaletteSize);
            PlayerColors.PublishDisguise(GetShown, SetDisguise);
            AppearanceHooks.PublishColorRequest(color =>
            {
                var local = PlayerController.Local;
                int size = PaletteSize();
                if (local == null || size == 0) return;
                // Wraps any integer into the palette: with size 12, -1 becomes 11 and 13 becomes
                // 1.
                color = ((color % size) + size) % size;
                ActionRequests.Request(SetAction, local, color);
                // Saved at once, before any host accepts the request.
                _preferred.Value = color;
            });

            ActionRequests.Register(SetAction, (player, color, _) =>
            {
                // Requests are ignored for a null player, with the switcher off, or outside
                // pregame as read from GameManager.State.
                if (player != null && _switcher.Value && GameManager.State.Current == GameState.EGameState.Pregame)
                    SetColor(player.Index, color);
            });

            Logger.LogInfo("Lycans Colors 1.1.0 chargé.");
        }

        /// <summary>
        /// The palette is the villager texture array; 0 when it is missing, which callers treat as
        /// "do nothing" or "clear".
        /// </summary>
        private static int PaletteSize()
        {
            ColorManager manager = ColorManager._instance;
            return manager == null || manager.villagerTextures == null
                ? 0 : manager.villagerTextures.Length;
        }

        private static int GetColor(int playerIndex)
        {
            int raw = State != null ? State.GetRaw(playerIndex) : 0;
            // An empty slot defaults to the player's own index, so player 5 with no pick gets
            // colour 5; stored 8 gives colour 7.
            return raw <= 0 ? playerIndex : raw - 1;
        }

        private static void SetColor(int playerIndex, int color)
        {
            ColorState state = State;
            // Without state authority this returns silently, which is why clients go through
            // ActionRequests.
            if (state == null || !state.Object.HasStateAuthority) return;
            int size = PaletteSize();
            // A negative colour or an empty palette clears the slot; otherwise it wraps: size 12,
            // colour 14 stores 3, which reads back as 2.
            state.SetRaw(playerIndex, color < 0 || size == 0 ? 0 : (color % size) + 1);
        }

        private static int GetShown(int playerIndex)
        {
            int raw = State != null ? State.GetDisguiseRaw(playerIndex) : 0;
            // An empty disguise slot falls through to the chosen colour, which may itself default
            // to the index.
            return raw <= 0 ? GetColor(playerIndex) : raw - 1;
        }

        private static void SetDisguise(int playerIndex, int color)
        {
            ColorState state = State;
            if (state == null || !state.Object.HasStateAuthority) return;
            int size = PaletteSize();
            state.SetDisguiseRaw(playerIndex, color < 0 || size == 0 ? 0 : (color % size) + 1);
        }

        private void Update()
        {
            ApplyTextures();
            HandleSwitcher();
            RestorePreferred();
        }

        private void RestorePreferred()
        {
            ColorState state = State;
            PlayerController local = PlayerController.Local;
            // Runs only once per ColorState, with a local player, a saved preference, a loaded
            // palette and the local state in pregame.
            if (state == null || local == null || state == _restoredFor || _preferred.Value < 0
                || PaletteSize() == 0 || GameManager.LocalGameState != GameState.EGameState.Pregame) return;
            // Ask once per session object, and only if no colour was picked yet.
            _restoredFor = state;
            // Only an empty slot is filled, and the modulo fits an older preference to the current
            // palette: 15 with size 12 requests 3.
            if (state.GetRaw(local.Index) == 0)
                ActionRequests.Request(SetAction, local, _preferred.Value % PaletteSize());
        }

        private static void ApplyTextures()
        {
            // Skips the whole pass until state, palette and player lookup are ready.
            if (State == null || PaletteSize() == 0 || PlayerLookup.Ready == false) return;
            PlayerRegistry.ForEach(player =>
            {
                if (player == null || player.villagerMeshRenderer == null) return;
                int color = GetColor(player.Index);
                int shown = GetShown(player.Index);
                Texture texture = ColorManager.GetTexture(shown);
                // Only assign when it differs; avoid setting every frame.
                Material material = player.villagerMeshRenderer.material;
                // Renderer.material gives this renderer its own material instance; comparing first
                // avoids setting the texture every frame.
                if (material.mainTexture != texture) material.mainTexture = texture;

                // The player-list border shows the chosen colour, not the disguise.
                Color borderColor = ColorManager.GetColor(color);
                // The border is found by player.Ref and is skipped if any link in the UI chain is
                // missing.
                GameUI gameUI = GameManager.Instance != null ? GameManager.Instance.gameUI : null;
                if (gameUI != null && gameUI._playerDisplays != null
                    && gameUI._playerDisplays.TryGetValue(player.Ref, out PlayerDisplay display)
                    && display != null && display.borderColor != null
                    && display.borderColor.color != borderColor)
                    display.borderColor.color = borderColor;

                // The glow follows the shown colour.
                Light glow = player.PlayerEffectManager != null
                    ? player.PlayerEffectManager.glowingLight : null;
                Color glowColor = ColorManager.GetColor(shown);
                // A disabled glow is left alone and gets the colour on the first frame after it is
                // enabled again.
                if (glow != null && glow.enabled && glow.color != glowColor)
                {
                    glow.color = glowColor;
                }
            });
        }

        private void HandleSwitcher()
        {
            if (!_switcher.Value || GameManager.LocalGameState != GameState.EGameState.Pregame) return;
            // If both keys go down in the same frame, "next" wins.
            int dir = Input.GetKeyDown(_next.Value) ? 1
                    : Input.GetKeyDown(_previous.Value) ? -1
                    : 0;
            PlayerController local = PlayerController.Local;
            int size = PaletteSize();
            if (dir == 0 || local == null || size == 0) return;
            // Steps from the current colour with wrap-around: size 12, colour 11 plus one gives 0,
            // and colour 0 minus one gives 11.
            int color = ((GetColor(local.Index) + dir) % size + size) % size;
            ActionRequests.Request(SetAction, local, color);
            // Remembered for the next match.
            _preferred.Value = color;
        }
    }

    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LycansMod.Colors";
        public const string PLUGIN_NAME = "LycansMod.Colors";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
