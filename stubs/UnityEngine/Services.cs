// Stand-in for Unity's application services: Application paths, Input with key state that the host
// sets, PlayerPrefs kept in a file, Random, Screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum SystemLanguage
    {
        Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian,
        Faroese, Finnish, French, German, Greek, Hebrew, Hugarian, Icelandic, Indonesian, Italian, Japanese, Korean,
        Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian,
        Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown,
        Hungarian = Hugarian
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);

        public static string dataPath => Path.Combine(Engine.GameRoot, "Lycans_Data");
        /// <summary>
        /// Unity keeps this folder under the user's profile, but here it is a folder under the game
        /// root, and reading the path creates the folder.
        /// </summary>
        public static string persistentDataPath => Folder(Path.Combine(Engine.GameRoot, "persistent"));
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string temporaryCachePath => Folder(Path.Combine(Engine.GameRoot, "cache"));
        public static bool isPlaying => true;
        public static bool isEditor => false;
        /// <summary>
        /// These are fixed whatever the host does: the player always counts as focused and in batch
        /// mode, and 39 always reports Linux.
        /// </summary>
        public static bool isFocused => true;
        public static bool isBatchMode => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string version => "1.0";
        public static string unityVersion => "2021.3";
        public static string productName => "Lycans";
        public static string companyName => "Lycans";
        /// <summary>The player's system language; the host may set it (stand-in setter).</summary>
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        public static bool IsQuitting { get; private set; }
        public static event Action quitting;
        /// <summary>
        /// Unity's Quit ends the player; this one only sets IsQuitting and raises quitting, and the
        /// process keeps running.
        /// </summary>
        public static void Quit() { IsQuitting = true; quitting?.Invoke(); }
        /// <summary>
        /// The exit code is ignored.
        /// </summary>
        public static void Quit(int exitCode) => Quit();
        /// <summary>
        /// Opens nothing, unlike Unity, which hands the address to the system.
        /// </summary>
        public static void OpenURL(string url) { }

        private static string Folder(string path) { Directory.CreateDirectory(path); return path; }
    }

    public static partial class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> PendingPress = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> PendingRelease = new HashSet<KeyCode>();

        /// <summary>Stand-in: the key goes down at the next frame and up at the one after.</summary>
        public static void Press(KeyCode key) { PendingPress.Add(key); }

        internal static void BeginFrame()
        {
            Down.Clear();
            Up.Clear();
            foreach (KeyCode key in PendingRelease) { Held.Remove(key); Up.Add(key); }
            PendingRelease.Clear();
            foreach (KeyCode key in PendingPress) { Down.Add(key); Held.Add(key); }
            PendingPress.Clear();
        }

        internal static void EndFrame()
        {
            // A press (not a hold) is released after its frame.
            foreach (KeyCode key in Down.ToArray()) if (!Holding.Contains(key)) PendingRelease.Add(key);
        }

        private static readonly HashSet<KeyCode> Holding = new HashSet<KeyCode>();
        /// <summary>Stand-in: keeps a key held over frames (until HoldKey(key, false)).</summary>
        public static void HoldKey(KeyCode key, bool held)
        {
            if (held) { Holding.Add(key); PendingPress.Add(key); }
            else { Holding.Remove(key); PendingRelease.Add(key); }
        }

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
        /// <summary>
        /// Names are parsed as KeyCode member names, ignoring case, so Unity's spaced names such as
        /// "left shift" are not recognised. An unknown name gives false here, where Unity throws.
        /// </summary>
        public static bool GetKey(string name) => TryKey(name, out KeyCode k) && GetKey(k);
        public static bool GetKeyDown(string name) => TryKey(name, out KeyCode k) && GetKeyDown(k);
        public static bool GetKeyUp(string name) => TryKey(name, out KeyCode k) && GetKeyUp(k);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static bool anyKey => Held.Count > 0;
        public static bool anyKeyDown => Down.Count > 0;
        /// <summary>
        /// Always empty, as the axes and buttons below are always 0 and false, even while keys are
        /// pressed or held through Press and HoldKey.
        /// </summary>
        public static string inputString => "";
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static bool mousePresent => true;
        public static float GetAxis(string axisName) => 0f;
        public static float GetAxisRaw(string axisName) => 0f;
        public static bool GetButton(string buttonName) => false;
        public static bool GetButtonDown(string buttonName) => false;

        private static bool TryKey(string name, out KeyCode key) => Enum.TryParse(name, true, out key);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270,
        KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279,
        PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305,
        LeftControl = 306, RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    /// <summary>Preferences kept in memory and saved to a file under the persistent data folder.</summary>
    public static partial class PlayerPrefs
    {
        private static Dictionary<string, string> _values;
        private static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.txt");

        private static Dictionary<string, string> Values
        {
            get
            {
                if (_values != null) return _values;
                _values = new Dictionary<string, string>();
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        int tab = line.IndexOf('\t');
                        if (tab > 0) _values[Unescape(line.Substring(0, tab))] = Unescape(line.Substring(tab + 1));
                    }
                return _values;
            }
        }

        public static void SetInt(string key, int value) { Values[key] = value.ToString(CultureInfo.InvariantCulture); }
        public static void SetFloat(string key, float value) { Values[key] = value.ToString("R", CultureInfo.InvariantCulture); }
        public static void SetString(string key, string value) { Values[key] = value ?? ""; }
        /// <summary>
        /// Values are stored as untyped text, so a key set with SetInt also reads back through
        /// GetFloat and GetString. Unity keeps each value's type and gives the default on a
        /// mismatch.
        /// </summary>
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out string s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out string s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out string s) ? s : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) { Values.Remove(key); }
        public static void DeleteAll() { Values.Clear(); }
        public static void Save() => File.WriteAllLines(FilePath, Values.Select(kv => Escape(kv.Key) + "\t" + Escape(kv.Value)));

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n");
        private static string Unescape(string s) => s.Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\\\", "\\");
    }

    public static partial class Random
    {
        private static System.Random _random = new System.Random();
        public static void InitState(int seed) { _random = new System.Random(seed); }
        public static int seed { set => InitState(value); }
        public static float value => (float)_random.NextDouble();
        /// <summary>
        /// NextDouble is below 1, so maxInclusive itself is never returned; Unity's float Range can
        /// return it. For example, Range(0f, 1f) gives at most just under 1.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : _random.Next(minInclusive, maxExclusive);
        public static Vector3 insideUnitSphere { get { Vector3 v; do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; } }
        public static Vector2 insideUnitCircle { get { Vector2 v; do v = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; } }
        public static Vector3 onUnitSphere { get { Vector3 v; do v = insideUnitSphere; while (v.sqrMagnitude < 1E-4f); return v.normalized; } }
        /// <summary>
        /// Three independent uniform Euler angles do not spread rotations evenly, unlike Unity's
        /// rotation, which is uniformly distributed.
        /// </summary>
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
        public static Color ColorHSV() => ColorHSV(0f, 1f, 0f, 1f, 0f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax)
            => Color.HSVToRGB(Range(hueMin, hueMax), Range(saturationMin, saturationMax), Range(valueMin, valueMax));
    }

    public partial struct Resolution { public int width, height, refreshRate; }

    public static partial class Screen
    {
        /// <summary>
        /// Width and height can be set here, while Unity's are read-only and change through
        /// SetResolution. The dpi is fixed at 96 and refreshRate at 60.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; } = true;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static partial class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}
