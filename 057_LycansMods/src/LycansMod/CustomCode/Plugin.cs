/*
 * Replaces the game's random room code with one the host types into a dialog. The
 * GameUI.CreateGame hook opens the dialog by setting _ui, and OnGUI draws it each frame. Create
 * stores the code in _pending and calls CreateGame again, which now runs the original because a
 * code is pending. The RoomCode.Create hook uses _pending once, returns it and keeps it in _used.
 * When the runner shuts down because that game id already exists, the OnShutdown hook uses _used
 * to tell the host to pick another code.
 */
using System;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.CustomCode
{
    // The host picks the room code instead of a random one.
    [BepInPlugin("lycans.customcode", "Lycans Custom Code", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid is the key passed to ModRegistry, and Status is passed to DevMode.Guard.
        /// </summary>
        public const string Guid = "lycans.customcode";
        public const string Name = "Lycans Custom Code";
        public const string Version = "1.0.0";
        public const string Status = "test";

        /// <summary>
        /// Every accepted code has exactly this length: Clean truncates to it, Random produces it,
        /// and Create refuses anything else.
        /// </summary>
        private const int Length = 5;
        private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<string> _lastCode;
        /// <summary>
        /// Set by Create and cleared by the RoomCode.Create hook; while it is non-null the
        /// CreateGame hook lets the original run instead of opening the dialog.
        /// </summary>
        private static string _pending;
        /// <summary>
        /// Code last handed to the game; the next shutdown reads and clears it.
        /// </summary>
        private static string _used;

        /// <summary>
        /// Non-null exactly while the dialog is open; OnGUI draws nothing otherwise.
        /// </summary>
        private GameUI _ui;
        private string _code = "";
        /// <summary>
        /// Tells OnGUI to move keyboard focus into the text field on its next pass.
        /// </summary>
        private bool _focus;
        private GUIStyle _title;
        private GUIStyle _body;
        private GUIStyle _field;
        private GUIStyle _error;

        private void Awake()
        {
            Log.Use(Logger);

            // When Guard returns false, Awake stops here: no config entry, registration or hook
            // exists, and OnGUI never finds a non-null _ui.
            if (!DevMode.Guard(this, Name, Status))
            {
                return;
            }

            _enabled = Config.Bind("Général", "Active", true, "Choisir le code de la partie quand on héberge.");
            _lastCode = Config.Bind("Général", "DernierCode", "", "Dernier code choisi (proposé la fois suivante).");

            ModRegistry.Register(Guid, "tool:customcode");

            // Ask for the code in place of the random one.
            On.GameUI.CreateGame += (orig, self) =>
            {
                // Disabled, or re-entered from Create with a code already pending: run the game's
                // own creation.
                if (!_enabled.Value || _pending != null)
                {
                    orig(self);
                    return;
                }

                _ui = self;
                // The saved code is prefilled after cleaning, e.g. a stored "ab c12" shows as
                // "ABC12".
                _code = Clean(_lastCode.Value);
                _focus = true;
                // The menu buttons stay disabled while the dialog is open; Cancel re-enables them.
                self.EnableButtons(false);
            };

            // Hand the chosen code to the game instead of a generated one.
            On.RoomCode.Create += (orig, length) =>
            {
                string code = _pending;
                // Cleared before use so a chosen code applies to one creation only, and later
                // creations fall back to the generator.
                _pending = null;

                if (string.IsNullOrEmpty(code))
                {
                    // With no chosen code the game's generator runs with the requested length; a
                    // chosen code is returned as is and length is ignored.
                    return orig(length);
                }

                Log.Info("[CustomCode] Partie créée avec le code " + code + ".");
                _used = code;
                return code;
            };

            // A code already used by a session still running: propose another one.
            On.Spawner.OnShutdown += (orig, self, runner, reason) =>
            {
                // The original shutdown runs first; _used is then cleared on every shutdown, so a
                // later failure never reports an old code.
                orig(self, runner, reason);
                string code = _used;
                _used = null;

                // Only a shutdown for an already existing game id, after a chosen code, and with a
                // live game UI shows the message.
                if (code == null || reason != ShutdownReason.GameIdAlreadyExists ||
                    GameManager.Instance == null || GameManager.Instance.gameUI == null)
                {
                    return;
                }

                GameManager.Instance.gameUI.DisplayMessage(Translations.Text(
                    "Le code « " + code + " » est déjà pris par une autre partie. Choisis-en un autre.",
                    "The code “" + code + "” is already used by another game. Pick another one."));
            };

            Logger.LogInfo(string.Format("{0} {1} chargé (actif={2}).", Name, Version, _enabled.Value));
        }

        private static string Clean(string text)
        {
            StringBuilder sb = new StringBuilder();

            // Uppercases, keeps only A to Z and 0 to 9, and stops at five: "ab-c1 23" gives A, B,
            // C, 1, 2, then breaks before the 3, returning "ABC12". Null gives "".
            foreach (char c in (text ?? "").ToUpperInvariant())
            {
                if (sb.Length >= Length)
                {
                    break;
                }

                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        private static string Random()
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < Length; i++)
            {
                // Range with int arguments excludes the upper bound, so indexes run 0 to 31; the
                // class name is written out because this class's own Random method hides
                // UnityEngine.Random.
                sb.Append(Alphabet[UnityEngine.Random.Range(0, Alphabet.Length)]);
            }

            return sb.ToString();
        }

        private void Create()
        {
            // Needed because the Enter key reaches Create even while the Create button is
            // disabled.
            if (_code.Length != Length)
            {
                return;
            }

            _lastCode.Value = _code;
            _pending = _code;

            // _ui is cleared before CreateGame so the dialog closes, and the hook then sees
            // _pending and runs the original.
            GameUI ui = _ui;
            _ui = null;
            ui.CreateGame();
        }

        private void Cancel()
        {
            if (_ui != null)
            {
                _ui.EnableButtons(true);
            }

            _ui = null;
        }

        private void OnGUI()
        {
            if (_ui == null)
            {
                return;
            }

            // The GameUI can be destroyed while the window is open.
            if (!_ui)
            {
                _ui = null;
                return;
            }

            Event e = Event.current;
            // Keys are handled before any layout and consumed with Use, so the text field does not
            // also receive them.
            if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter))
            {
                e.Use();
                Create();
                return;
            }

            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                e.Use();
                Cancel();
                return;
            }

            // Sized by the resolution, so it stays readable in a small window.
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.75f, 2f);

            // Styles are rebuilt only when the scaled title size changes (26 at scale 1, 39 at
            // 1.5), so a resolution change resizes all four together.
            if (_title == null || _title.fontSize != Mathf.RoundToInt(26 * scale))
            {
                _title = new GUIStyle(GUI.skin.label)
                {
                    fontSize = Mathf.RoundToInt(26 * scale),
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter
                };
                _body = new GUIStyle(GUI.skin.label)
                {
                    fontSize = Mathf.RoundToInt(16 * scale),
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = true
                };
                _error = new GUIStyle(_body) { normal = { textColor = new Color(1f, 0.55f, 0.45f) } };
                _field = new GUIStyle(GUI.skin.textField)
                {
                    fontSize = Mathf.RoundToInt(40 * scale),
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter
                };
            }

            float width = 460f * scale;
            float height = 330f * scale;
            // Centered on screen: at 1920 by 1080 the box starts at x 730, y 375.
            Rect rect = new Rect(Screen.width / 2f - width / 2f, Screen.height / 2f - height / 2f, width, height);

            // Dims the whole screen with the white texture tinted to 60% black, then resets the
            // tint so later controls draw normally.
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;

            Color previous = GUI.backgroundColor;
            GUI.backgroundColor = new Color(0.12f, 0.10f, 0.14f, 1f);
            GUI.Box(rect, "");
            GUI.Box(rect, "");
            GUI.backgroundColor = previous;

            // Content sits inside the box with a 24-unit side margin and an 18-unit top and bottom
            // margin, both scaled.
            GUILayout.BeginArea(new Rect(rect.x + 24f * scale, rect.y + 18f * scale, rect.width - 48f * scale, rect.height - 36f * scale));

            GUILayout.Label(Translations.Text("CODE DE LA PARTIE", "GAME CODE"), _title);
            GUILayout.Label(Translations.Text(
                "Choisis le code que tes amis taperont pour te rejoindre (5 lettres ou chiffres).",
                "Choose the code your friends will type to join you (5 letters or digits)."), _body);

            GUILayout.Space(10f * scale);

            GUI.SetNextControlName("LycansCustomCode");
            // The field accepts up to six characters, but Clean reapplies uppercase, the character
            // filter and the five-character limit on every pass.
            _code = Clean(GUILayout.TextField(_code, 6, _field, GUILayout.Height(64f * scale)));
            if (_focus)
            {
                // Focus is applied after the named control is declared, and only once per request.
                GUI.FocusControl("LycansCustomCode");
                _focus = false;
            }

            GUILayout.Space(4f * scale);
            // A single space keeps the row's height when the code is complete; "AB" shows "3 more
            // character(s)".
            GUILayout.Label(_code.Length == Length
                ? " "
                : Translations.Text("Encore " + (Length - _code.Length) + " caractère(s).", (Length - _code.Length) + " more character(s)."), _error);

            GUILayout.FlexibleSpace();

            GUILayout.BeginHorizontal();

            if (GUILayout.Button(Translations.Text("Au hasard", "Random"), GUILayout.Height(40f * scale)))
            {
                _code = Random();
                _focus = true;
            }

            if (GUILayout.Button(Translations.Text("Annuler", "Cancel"), GUILayout.Height(40f * scale)))
            {
                Cancel();
            }

            // Disables only the Create button until the code is complete.
            GUI.enabled = _code.Length == Length;
            if (GUILayout.Button(Translations.Text("Créer la partie", "Create game"), GUILayout.Height(40f * scale)))
            {
                Create();
            }
            // Restored so any GUI drawn after this method is not left disabled.
            GUI.enabled = true;

            GUILayout.EndHorizontal();

            GUILayout.EndArea();
        }
    }
}
