/*
 * Defines achievement and challenge definitions, a player profile saved as JSON, the BepInEx
 * plugin that wires everything at startup, and a network layer that lets players view each other's
 * profiles. Awake binds the config, registers the definitions, loads the profile, evaluates it and
 * installs the notifier, tracker and sharing components. For sharing, ProfileShare packs the local
 * profile into 192 integers, sends the changed ones to the host through action requests, and the
 * host writes them into a replicated ProfileState block. Other clients decode a player's block
 * into a throwaway Profile that Shown exposes to the grimoire instead of the local one.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Fusion;
using LycansMods.Shared;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace LycansMod.AchievementsMod
{
    // Les quatre raretés : couleur d'accent dans le grimoire, points rapportés.
    internal static class Rarities
    {
        /// <summary>
        /// Splits a 0xRRGGBB integer into three channels scaled to 0..1; for example 0x000080 gives
        /// blue = 128/255 ≈ 0.502 and red = green = 0.
        /// </summary>
        static Color Hex(int rgb) => new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);

        // Le Commun est vert (#4F7F3A) : c'est la première récompense.
        public static readonly string[] Labels = { "Commun", "Rare", "Épique", "Légendaire" };
        /// <summary>
        /// Indexed by (int)Rarity, like Labels and Colors, so the Rarity enum order must match
        /// these arrays.
        /// </summary>
        public static readonly int[] Points = { 5, 10, 20, 50 };
        // Vert commun · bleu rare · violet épique · or légendaire.
        public static readonly Color[] Colors =
        {
            Hex(0x4F7F3A), Hex(0x3A6A9E), Hex(0x74469B), Hex(0xB0832A),
        };
    }

    // Succès ou défi (palier) du grimoire. L'icône est un caractère simple qui vit avec le texte.
    internal sealed class Def
    {
        /// <summary>
        /// A Mod value takes precedence, so a mod-bound definition with tiers still counts under
        /// Mods rather than Challenges.
        /// </summary>
        public Domain Domain => Mod != null ? Domain.Mods : (IsChallenge ? Domain.Challenges : Domain.Achievements);
        public string Id, Name, Description, Hint, Mod, Unit;
        public string Icon = "✦";
        public string Category = "Divers";
        public Rarity Rarity;
        public bool Hidden;

        // Déverrouillage simple : un compteur passe au seuil.
        public string Counter;
        public string Set;                 // compteur = taille de l'ensemble nommé
        public string GameCounter;         // compteur vu dans la partie courante (non cumulé)

        // Palier.
        public long Goal;
        /// <summary>
        /// A non-empty array makes the definition a challenge; its length is the number of levels
        /// counted by Shown.Totals and Renown.
        /// </summary>
        public long[] Tiers;
        public long Divisor = 1;
        public Func<long> GoalFn;          // objectif dynamique

        // Règle libre (succès à sa manière).
        public Func<bool> Condition;
        public Func<bool> Visible;

        /// <summary>
        /// GoalFn is called on every read when set, so a dynamic goal can change between reads.
        /// </summary>
        public long GoalValue => GoalFn != null ? GoalFn() : Goal;
        public bool IsChallenge => Tiers != null && Tiers.Length > 0;
        /// <summary>
        /// Throws if Rarity is outside the four entries of Rarities.Points.
        /// </summary>
        public int Points => Rarities.Points[(int)Rarity];
    }

    internal sealed class ModInfo
    {
        public string Id, Name, Icon, Guid;
        public string Author = "Calrinex";
        /// <summary>
        /// A definition with no Guid counts as installed; otherwise it depends on the plugin being
        /// loaded by the BepInEx chainloader.
        /// </summary>
        public bool Installed => Guid == null || Chainloader.PluginInfos.ContainsKey(Guid);
        public string Version
        {
            get
            {
                PluginInfo info;
                // Returns an empty string when there is no Guid or the plugin is not loaded.
                return Guid != null && Chainloader.PluginInfos.TryGetValue(Guid, out info) ? info.Metadata.Version.ToString() : "";
            }
        }
    }

    // Statistiques (onglet du grimoire).
    internal sealed class StatDef
    {
        public string Group, Label, Key, SetKey;
        public string Format = "number";
        public Func<Func<string, long>, double> Compute;
        public Func<string> Text;
        public string[] All;               // liste à rapprocher du compteur SetKey
        public Func<string[]> AllFn;
        /// <summary>
        /// ProfileShare.Layout reads bar[1] of each entry as a counter key to share.
        /// </summary>
        public string[][] Bars;            // barres : l'entrée 1 est la clé du compteur
        public bool IsBars => Bars != null;
        public bool IsSet => SetKey != null;
    }

    // =============================================================
    //  Profil persistant : un fichier JSON unique (profile.json), écrit via un
    //  fichier temporaire puis renommage, avec sauvegarde en « .bak » si le fichier
    //  est illisible — un profil corrompu ne doit jamais écraser une progression.
    // =============================================================
    // Le profil d'un seul joueur (paires, paliers souvenus, compteurs).
    internal sealed partial class Profile
    {
        /// <summary>
        /// Round-trip ISO 8601 format in UTC, taken when the object is built.
        /// </summary>
        public string CreatedAt = DateTime.UtcNow.ToString("o");
        /// <summary>
        /// Profiles decoded from the network store an empty string here for every unlocked id.
        /// </summary>
        public readonly Dictionary<string, string> Unlocked = new Dictionary<string, string>();
        public readonly Dictionary<string, int> TierLevel = new Dictionary<string, int>();
        public readonly Dictionary<string, Dictionary<int, string>> TierDates = new Dictionary<string, Dictionary<int, string>>();
        public readonly Dictionary<string, long> Counters = new Dictionary<string, long>();
        public readonly Dictionary<string, List<string>> Sets = new Dictionary<string, List<string>>();
        // Progression des succès « à l'endurance ».
        public readonly Dictionary<string, long> Progress = new Dictionary<string, long>();

        /// <summary>
        /// Returns 0 for a null or missing key, so an unknown counter reads as zero progress.
        /// </summary>
        public long Get(string key) { long v; return key != null && Counters.TryGetValue(key, out v) ? v : 0; }
        /// <summary>
        /// A missing set yields a new list that is not stored, so editing it does not change the
        /// profile.
        /// </summary>
        public List<string> SetOf(string key) { List<string> s; return key != null && Sets.TryGetValue(key, out s) ? s : new List<string>(); }

        public static string FilePath => Path.Combine(Paths.BepInExRootPath, "LycansAchievements", "profile.json");

        /// <summary>
        /// JSON object keys must be strings, so tier levels are written as invariant-culture
        /// strings; a challenge with no recorded dates gets an empty "dates" object.
        /// </summary>
        public JObject ToJson()
        {
            JObject tiers = new JObject();
            foreach (KeyValuePair<string, int> tier in TierLevel)
            {
                JObject dates = new JObject();
                Dictionary<int, string> byLevel;
                if (TierDates.TryGetValue(tier.Key, out byLevel))
                    foreach (KeyValuePair<int, string> date in byLevel)
                        dates[date.Key.ToString(CultureInfo.InvariantCulture)] = date.Value;
                tiers[tier.Key] = new JObject { ["level"] = tier.Value, ["dates"] = dates };
            }
            return new JObject
            {
                ["version"] = 1,
                ["createdAt"] = CreatedAt,
                ["unlocked"] = JObject.FromObject(Unlocked),
                ["tiers"] = tiers,
                ["counters"] = JObject.FromObject(Counters),
                ["sets"] = JObject.FromObject(Sets),
                ["progress"] = JObject.FromObject(Progress),
            };
        }

        /// <summary>
        /// A missing file quietly gives a new profile. A read or parse failure copies the bad file
        /// to ".bak", replacing any older copy, and also starts fresh.
        /// </summary>
        public static Profile Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return FromJson(JObject.Parse(File.ReadAllText(FilePath)));
            }
            catch (Exception ex)
            {
                Log.Warning("[Achievements] Profil illisible (" + ex.Message + ") : copie gardée, nouveau profil.");
                // A failed backup copy is ignored so loading can still return a usable profile.
                try { File.Copy(FilePath, FilePath + ".bak", true); } catch { }
            }
            return new Profile();
        }

        /// <summary>
        /// Writing to ".tmp" first means a failed write leaves the existing profile untouched.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                string tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, ToJson().ToString());
                // File.Move throws when the destination exists, so the old file is deleted first.
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(tmp, FilePath);
            }
            catch (Exception ex) { Log.Warning("[Achievements] Enregistrement du profil impossible : " + ex.Message); }
        }
    }

    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lycans.achievements";
        public const string Name = "Lycans Achievements";
        public const string Version = "1.1.2";
        public const string Status = "test";
        static ConfigEntry<KeyCode> _key;
        static ConfigEntry<bool> _sound, _notifications, _recap;
        static ConfigEntry<float> _volume;

        static View _view;
        static bool _cursorHeld;

        /// <summary>
        /// True until the config entry is bound, so calls made before Awake finishes behave as if
        /// the option were on.
        /// </summary>
        public static bool NotificationsOn => _notifications == null || _notifications.Value;
        public static bool RecapOn => _recap == null || _recap.Value;
        public static string KeyName => _key == null ? "F4" : _key.Value.ToString();

        /// <summary>
        /// The logger is connected before the guard runs; when DevMode.Guard returns false, Awake
        /// stops before any config is bound or system installed.
        /// </summary>
        void Awake()
        {
            // Se brancher au logger partagé.
            Log.Use(Logger);
            if (!DevMode.Guard(this, Name, Status))
                return;
            _key = Config.Bind("Général", "Touche", KeyCode.F4, "Ouvrir / fermer le grimoire des succès.");
            _sound = Config.Bind("Notifications", "Son", true, "Jouer un son (selon la rareté) à chaque succès débloqué.");
            _volume = Config.Bind("Notifications", "Volume", 0.7f, new ConfigDescription("Volume des sons de succès.", new AcceptableValueRange<float>(0f, 1f)));
            _notifications = Config.Bind("Notifications", "Cartes", true, "Afficher une carte (en haut à droite) pour chaque succès débloqué.");
            _recap = Config.Bind("Notifications", "Récapitulatif", true, "Afficher le récapitulatif « Hauts faits de la partie » en fin de partie.");

            AudioBank.LoadEmbedded(typeof(Plugin).Assembly);
            Defs.RegisterAll();
            Zones.Install(gameObject);
            // Definitions are registered before the profile is loaded, so the evaluation that
            // follows can match saved ids against them.
            Registry.Profile = Profile.Load();
            // Les identifiants numériques d'avant sont retirés du carnet chapeaux.
            Registry.Profile.SetOf("hats_worn").RemoveAll(v => v.Length > 0 && char.IsDigit(v[0]));
            // Runs once against the loaded profile, before Toasts.Install sets up notifications.
            Registry.EvaluateAll(silent: true);
            Toasts.Install();
            Tracker.Install(gameObject);
            ProfileShare.Install(gameObject);
            // Only reports whose actor is the local player are applied. The hash is resolved into
            // two strings for Registry.Apply, and pos.x carries the amount, cut to a long.
            ActionRequests.Register("achievements.report", (PlayerController actor, int hash, UnityEngine.Vector3 pos) =>
            {
                if (actor == null || actor != PlayerController.Local) return;
                string c; string m;
                if (Registry.TryResolve(hash, out c, out m)) Registry.Apply(c, m, null, (long)pos.x);
            });
            Achievements.Publish(Registry.Apply);
            ModRegistry.Register(Guid, "ui:achievements");

            int done, total;
            // Feeds the load log line with the unlocked count against the total of visible steps.
            Registry.Totals(out done, out total);
            Logger.LogInfo($"{Name} {Version} chargé ({_key.Value}) : {Registry.Defs.Count} succès, profil {done}/{total}.");
        }

        // Le grimoire ne s'ouvre que pendant une session en cours.
        static bool CanOpen()
        {
            // The grimoire needs a running Fusion runner, which exists only during a session.
            GameManager gm = GameManager.Instance;
            return gm != null && gm.Runner != null && gm.Runner.IsRunning;
        }

        void Update()
        {
            bool open = _view != null && _view.IsOpen;

            // The hotkey toggles the view; Escape or the end of the session closes it.
            if (Input.GetKeyDown(_key.Value) && CanOpen())
            {
                Toggle(!open);
            }
            else if (open && (Input.GetKeyDown(KeyCode.Escape) || !CanOpen()))
            {
                Toggle(false);
            }

            // The cursor is released as soon as the view is closed by any path, including
            // Toggle(false) called elsewhere.
            if (_cursorHeld && (_view == null || !_view.IsOpen))
            {
                _cursorHeld = false;
                CursorControl.Release();
            }
        }

        void OnApplicationQuit() => Registry.Tick(force: true);

        // Construction paresseuse : rien n'est instancié avant la première ouverture.
        public static void Toggle(bool open)
        {
            // The view is built on first opening; if that throws, _view stays null and the next
            // opening tries again.
            if (open && _view == null)
            {
                try { _view = View.Create(); }
                catch (Exception ex) { Log.Error("[Achievements] Construction de la fenêtre impossible : " + ex); return; }
            }
            // Closing before the view has ever been built does nothing.
            if (_view == null) return;
            try { _view.Show(open); }
            catch (Exception ex) { Log.Error("[Achievements] Affichage impossible : " + ex); }
            // The cursor is requested once per opening; Update releases it when the view is no
            // longer open.
            if (open && !_cursorHeld) { _cursorHeld = true; CursorControl.Request(); }
        }

        public static void PlaySound(string clip, float volume = 1f)
        {
            if (_sound == null || !_sound.Value) return;
            // The requested volume is multiplied by the configured volume, or by 0.7 before config
            // is bound. Playback errors are swallowed.
            try { AudioManager.Play(clip, AudioManager.MixerTarget.UI, volume * (_volume != null ? _volume.Value : 0.7f)); }
            catch { }
        }
    }

    // État réseau des profils partagés : un bloc d'entiers répliqué, 192 mots par joueur.
    [NetworkBehaviourWeaved(2304)]
    public sealed class ProfileState : NetworkBehaviour
    {
        /// <summary>
        /// 12 players × 192 words = 2304 ints, the size given to NetworkBehaviourWeaved.
        /// </summary>
        public const int MaxPlayers = 12;
        public const int Per = 192;   // mot 0 = disposition · 2,3 = nombres de défs / compteurs · 4.. = états puis compteurs
        /// <summary>
        /// Out-of-range indices read 0 and writes to them are ignored; player 2 word 5 maps to
        /// offset 2 × 192 + 5 = 389.
        /// </summary>
        public unsafe int Get(int player, int word) => player >= 0 && player < MaxPlayers && word >= 0 && word < Per ? NetworkedWeaving.GetInt(Ptr, player * Per + word) : 0;
        public unsafe void Set(int player, int word, int value) { if (player >= 0 && player < MaxPlayers && word >= 0 && word < Per) NetworkedWeaving.SetInt(Ptr, player * Per + word, value); }
    }

    /// <summary>
    /// Chooses which profile the grimoire displays: a decoded remote one set by ProfileShare.Show,
    /// or the local profile after Mine().
    /// </summary>
    internal static class Shown
    {
        public static Profile Remote;
        public static string Owner;
        public static bool IsRemote { get { return Remote != null; } }
        public static Profile Profile { get { return Remote ?? Registry.Profile; } }
        static readonly HashSet<string> Empty = new HashSet<string>();
        /// <summary>
        /// Per-game highlights are not shared, so a remote profile shows none.
        /// </summary>
        public static HashSet<string> LastGame { get { return IsRemote ? Empty : Registry.LastGame; } }

        public static void Mine() { Remote = null; Owner = null; }
        public static bool IsUnlocked(Def d) { return d.IsChallenge ? Level(d) > 0 : Profile.Unlocked.ContainsKey(d.Id); }
        public static int Level(Def d) { int l; return Profile.TierLevel.TryGetValue(d.Id, out l) ? l : 0; }
        public static bool IsComplete(Def d) { return d.IsChallenge ? Level(d) >= d.Tiers.Length : IsUnlocked(d); }
        /// <summary>
        /// For a remote profile, per-game counters read 0, and counters outside the shared key list
        /// also read 0 because Decode fills only shared keys.
        /// </summary>
        public static long ProgressOf(Def d)
        {
            if (!IsRemote) return Registry.ProgressOf(d);
            if (d.Set != null) return Profile.SetOf(d.Set).Count;
            if (d.GameCounter != null) return 0;
            return d.Counter != null ? Profile.Get(d.Counter) : 0;
        }
        /// <summary>
        /// Challenges earn their points once per level reached; for example a Rare challenge at
        /// level 3 gives 3 × 10 = 30.
        /// </summary>
        public static int Renown { get { return Registry.Defs.Where(Registry.IsVisible).Sum(d => d.IsChallenge ? Level(d) * d.Points : (IsUnlocked(d) ? d.Points : 0)); } }
        /// <summary>
        /// Each challenge tier counts as a separate step, and the level is clamped to the tier
        /// count.
        /// </summary>
        public static void Totals(out int done, out int total)
        {
            done = 0; total = 0;
            foreach (var d in Registry.Defs.Where(Registry.IsVisible))
            {
                total += d.IsChallenge ? d.Tiers.Length : 1;
                done += d.IsChallenge ? Math.Min(Level(d), d.Tiers.Length) : (IsUnlocked(d) ? 1 : 0);
            }
        }
    }

    // L'objet réseau qui porte les profils : préfab enregistré dans la table Fusion,
    // créé par l'hôte quand la session est ouverte.
    internal static class ProfileCarrier
    {
        /// <summary>
        /// The name is both the prefab's object name and the input to its MD5 guid, so every client
        /// derives the same prefab id.
        /// </summary>
        const string ObjectName = "LycansAchievementsProfiles";
        static bool _registered;
        static NetworkPrefabId _prefabId;
        static NetworkObject _cached;
        static float _nextLookup;
        public static void Install()
        {
            // Registration happens before the original GameManager.Awake runs.
            On.GameManager.Awake += (orig, self) =>
            {
                try { Register(); }
                catch (Exception ex) { Log.Error("[Achievements] Préfab des profils non enregistré : " + ex); }
                orig(self);
            };
            // Only the server of an open session spawns the carrier; Register returns at once if
            // it has already succeeded.
            On.GameManager.Spawned += (orig, self) =>
            {
                orig(self);
                try
                {
                    if (self.Runner == null || !self.Runner.IsServer || !self.Runner.SessionInfo.IsOpen) return;
                    Register();
                    _cached = self.Runner.Spawn(_prefabId, Vector3.zero, Quaternion.identity);
                }
                catch (Exception ex) { Log.Error("[Achievements] Objet réseau des profils non créé : " + ex); }
            };
        }

        static void Register()
        {
            if (_registered) return;
            GameObject go = new GameObject(ObjectName);
            NetworkObject no = go.AddComponent<NetworkObject>();
            go.AddComponent<ProfileState>();
            UnityEngine.Object.DontDestroyOnLoad(go);
            no.NetworkedBehaviours = go.GetComponents<NetworkBehaviour>();
            // MD5 gives exactly 16 bytes, which become a Guid, so the id is the same on every
            // machine without any exchange.
            using (MD5 md5 = MD5.Create()) no.NetworkGuid = new NetworkObjectGuid(new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(ObjectName))).ToString());
            NetworkPrefabSourceStatic source = new NetworkPrefabSourceStatic { PrefabReference = no };
            // If the guid is already in the table, this throws and _registered stays false; the
            // caller logs the error.
            if (NetworkProjectConfig.Global.PrefabTable.TryAdd(no.NetworkGuid, source, out _prefabId) == false)
                throw new InvalidOperationException("préfab déjà présent dans la table Fusion");
            _registered = true;
        }

        /// <summary>
        /// A valid cached object is reused. Otherwise the scene is searched at most every 0.5 s of
        /// unscaled time, matching by prefix so a suffixed name such as Unity's "(Clone)" still
        /// matches.
        /// </summary>
        public static ProfileState State
        {
            get
            {
                if (_cached != null && _cached.IsValid) return _cached.GetComponent<ProfileState>();
                _cached = null;
                if (Time.unscaledTime < _nextLookup) return null;
                _nextLookup = Time.unscaledTime + 0.5f;
                foreach (NetworkObject no in UnityEngine.Object.FindObjectsOfType<NetworkObject>())
                    if (no != null && no.IsValid && no.name.StartsWith(ObjectName, StringComparison.Ordinal))
                    { _cached = no; return no.GetComponent<ProfileState>(); }
                return null;
            }
        }
    }

    // Diffusion/réception des profils : chaque joueur envoie à l'hôte les mots de son
    // profil qui ont changé (12 au plus par frame), l'hôte les écrit dans l'état réseau ;
    // le mot 0 (disposition) part en dernier et sert de détecteur de compatibilité.
    internal sealed class ProfileShare : MonoBehaviour
    {
        const string WordAction = "ach.profileword";
        const int Header = 4;   // mot 0 = disposition · 2 = nombre de défs · 3 = nombre de compteurs
        /// <summary>
        /// Shared even when no definition or stat refers to them.
        /// </summary>
        static readonly string[] ExtraKeys = { "deaths", "games_played", "games_won", "games_lost", "kills_total", "playtime", "shots_fired", "shots_hit" };
        static System.Collections.Generic.List<Def> _defs; static System.Collections.Generic.List<string> _keys; static int _layout;   // (défs non affichées comprises)
        public static void Install(GameObject host)
        {
            _instance = host.AddComponent<ProfileShare>();
            ProfileCarrier.Install();
            // Only the peer with state authority writes. The value goes into the sender's own
            // slot, rebuilt from two 16-bit halves: -5 is sent as x = 65531 and y = 65535, and
            // 65535 << 16 | 65531 gives back 0xFFFFFFFB = -5.
            ActionRequests.Register(WordAction, (PlayerController p, int index, Vector3 v) =>
            {
                ProfileState s = State;
                if (s == null || s.Object == null || !s.Object.HasStateAuthority || p == null || index < 0 || index >= ProfileState.Per) return;
                s.Set(p.Index, index, Mathf.RoundToInt(v.x) | (Mathf.RoundToInt(v.y) << 16));
            });
            // Setting the next check to zero makes the next Update re-encode the profile.
            Registry.Changed += () => { if (_instance != null) _instance._nextCheck = 0; };
        }

        static ProfileState State { get { return ProfileCarrier.State; } }

        /// <summary>
        /// Rebuilt only when the definition count changes. Keys are sorted ordinally so every
        /// client lists them in the same order. With 95 definitions, 10 words hold states, leaving
        /// 192 − 4 − 10 = 178 words for counters.
        /// </summary>
        static void Layout()
        {
            if (_defs != null && _defs.Count == Registry.Defs.Count) return;
            _defs = Registry.Defs.ToList();
            SortedSet<string> names = new SortedSet<string>(StringComparer.Ordinal);
            foreach (StatDef st in Registry.Stats)
            {
                if (st.Key != null) names.Add(st.Key);
                if (st.Bars != null) foreach (string[] bar in st.Bars) names.Add(bar[1]);
            }
            foreach (Def d in _defs) if (d.Counter != null) names.Add(d.Counter);
            foreach (string k in ExtraKeys) names.Add(k);

            int fit = ProfileState.Per - Header - (_defs.Count + 9) / 10;
            _keys = names.Take(Math.Max(0, fit)).ToList();
            if (names.Count > _keys.Count) Log.Warning("[Achievements] Profil partagé : " + (names.Count - _keys.Count) + " compteur(s) non partagé(s) (place réseau).");

            unchecked
            {
                // FNV-1a over all definition ids, then keys, so any change in the list or its
                // order changes the hash. A result of 0 becomes 1 because 0 in word 0 means an
                // empty slot.
                int h = (int)2166136261;
                foreach (string s in _defs.Select(d => d.Id).Concat(_keys)) foreach (char c in s) h = (h ^ c) * 16777619;
                _layout = h != 0 ? h : 1;
            }
        }

        /// <summary>
        /// Each definition gets 3 bits and each word holds 10 of them (30 bits): definition 13 goes
        /// to word 4 + 1 = 5 at shift 9. Challenge levels are capped at 7, and word 1 stays 0.
        /// </summary>
        static int[] Encode(Profile p)
        {
            Layout();
            int[] a = new int[ProfileState.Per];
            a[0] = _layout; a[2] = _defs.Count; a[3] = _keys.Count;
            for (int i = 0; i < _defs.Count; i++)
            {
                Def d = _defs[i]; int lvl;
                int code = d.IsChallenge ? Math.Min(7, (p.TierLevel.TryGetValue(d.Id, out lvl) ? lvl : 0)) : (p.Unlocked.ContainsKey(d.Id) ? 1 : 0);
                a[4 + i / 10] |= code << ((i % 10) * 3);
            }
            int c = 4 + (_defs.Count + 9) / 10;
            // Counters are clamped to the int range before being stored in a word.
            for (int i = 0; i < _keys.Count && c + i < ProfileState.Per; i++) a[c + i] = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, p.Get(_keys[i])));
            return a;
        }

        /// <summary>
        /// The profile it builds has no dates; unlocked ids map to "", and counter values are
        /// whatever the words hold.
        /// </summary>
        static Profile Decode(Func<int, int> word)
        {
            Layout();
            Profile p = new Profile();
            for (int i = 0; i < _defs.Count; i++)
            {
                int code = (word(4 + i / 10) >> ((i % 10) * 3)) & 7;
                if (code == 0) continue;
                Def d = _defs[i];
                if (d.IsChallenge) p.TierLevel[d.Id] = code; else p.Unlocked[d.Id] = "";
            }
            int c = 4 + (_defs.Count + 9) / 10;
            for (int i = 0; i < _keys.Count; i++) p.Counters[_keys[i]] = word(c + i);
            return p;
        }

        /// <summary>
        /// The host clears, every 3 s, any slot whose player index no longer resolves. Each client
        /// encodes its profile every 20 s, or sooner after Registry.Changed.
        /// </summary>
        void Update()
        {
            ProfileState s = State;
            if (s == null || s.Object == null || !s.Object.IsValid) { _sent = null; return; }
            if (s.Object.HasStateAuthority && Time.time >= _nextClean)
            {
                _nextClean = Time.time + 3f;
                for (int i = 0; i < ProfileState.MaxPlayers; i++)
                    if (s.Get(i, 0) != 0 && PlayerLookup.ByIndex(i) == null) s.Set(i, 0, 0);
            }
            PlayerController local = PlayerController.Local;
            if (local == null || local.Object == null || !local.Object.IsValid) return;

            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + 20f;
                int[] words = Encode(Registry.Profile);
                // On first use, or when the host's slot does not show the local layout, _sent
                // becomes the bitwise complement of every word, so every word differs and is sent
                // again.
                if (_sent == null || s.Get(local.Index, 0) != _layout) { _sent = words.Select(w => ~w).ToArray(); _cursor = 0; }
                _pending = words;
            }
            if (_pending == null) return;
            // At most 12 changed words are sent per frame; unchanged words are skipped without
            // using up the budget.
            for (int budget = 12; _cursor < _pending.Length && budget > 0; _cursor++)
            {
                // Cursor 0..190 maps to words 1..191 and cursor 191 to word 0, so the layout word
                // is written only after the others.
                int i = (_cursor + 1) % _pending.Length;   // le mot 0 (disposition) part en dernier
                if (_sent[i] == _pending[i]) continue;
                SendWord(local, i, _pending[i]);
                _sent[i] = _pending[i]; budget--;
            }
            if (_cursor >= _pending.Length) { _pending = null; _cursor = 0; }
        }

        // Un mot part en deux moitiés de 16 bits, exactes en flottant.
        static void SendWord(PlayerController local, int index, int value) =>
            ActionRequests.Request(WordAction, local, index, new Vector3(value & 0xFFFF, (value >> 16) & 0xFFFF, 0));
        /// <summary>
        /// Lists every other player whose slot has a non-zero layout word, even if it is not
        /// compatible; Show checks compatibility.
        /// </summary>
        public static System.Collections.Generic.List<KeyValuePair<int, string>> Available()
        {
            System.Collections.Generic.List<KeyValuePair<int, string>> list = new System.Collections.Generic.List<KeyValuePair<int, string>>();
            ProfileState s = State;
            if (s == null || s.Object == null || !s.Object.IsValid) return list;
            Layout();
            PlayerController local = PlayerController.Local;
            for (int i = 0; i < ProfileState.MaxPlayers; i++)
            {
                PlayerController p = PlayerLookup.ByIndex(i);
                if (p == null || p == local || s.Get(i, 0) == 0) continue;
                list.Add(new KeyValuePair<int, string>(i, p.PlayerData.Username.ToString()));
            }
            return list;
        }
        /// <summary>
        /// The same layout hash means the same definition ids and key order, so decoding by
        /// position lines up with the sender's data.
        /// </summary>
        public static bool Compatible(int player) { ProfileState s = State; Layout(); return s != null && s.Get(player, 0) == _layout; }
        /// <summary>
        /// Returns false when there is no network state or the layouts differ. Otherwise it decodes
        /// the slot's current words into a copy that does not change with later updates.
        /// </summary>
        public static bool Show(int player, string name)
        {
            ProfileState s = State; if (s == null || !Compatible(player)) return false;
            Shown.Remote = Decode(w => s.Get(player, w));
            Shown.Owner = name;
            return true;
        }
        static ProfileShare _instance;
        /// <summary>
        /// Null means the next check must resend every word.
        /// </summary>
        int[] _sent;     // ce qui a déjà été envoyé, pour chacun des mots
        int _cursor;
        float _nextCheck;
        /// <summary>
        /// Replaced on each check; null once every word has been processed.
        /// </summary>
        int[] _pending;  // le carnet à livrer, mot par mot
        float _nextClean;
    }
}
