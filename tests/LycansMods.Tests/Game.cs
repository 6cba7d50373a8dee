using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("LycansMods.Tests.ByName", "LycansMods.Tests")]
[assembly: TestCaseOrderer("LycansMods.Tests.ByName", "LycansMods.Tests")]

namespace LycansMods.Tests
{
    /// <summary>
    /// One game for all tests, as the host starts it: a fresh game folder with dev mode on in
    /// lycans.core.cfg, every built plug-in loaded, a session with the default players.
    /// </summary>
    public static class Game
    {
        private static readonly List<string> Lines = new List<string>();
        private static bool _started;

        public static void Start()
        {
            if (_started) return;
            _started = true;
            // The game's draws (roles, spots…) follow one seed: a run of the suite repeats itself.
            UnityEngine.Random.InitState(1);
            Engine.GameRoot = Path.Combine(Path.GetTempPath(), "lycans-tests-" + Guid.NewGuid().ToString("N"));
            SetDevMode(true);
            BepInEx.Logging.Logger.Listeners.Add(new Capture());
            Application.logMessageReceived += (text, stack, type) => Lines.Add(text);
            Host.PluginHost.Start();
            // The other players' machines do not exist here, so none sends its mod list: the host's kick of
            // players silent for 20 s (Lycans Core, RefuserSansMods) stays off unless a test turns it on.
            Config<bool>("lycans.core", "Connexion", "RefuserSansMods").Value = false;
            // World-wide draws on by default (a weather each dawn and nightfall that may slow everyone, a forced
            // Halloween weather each round) stay off unless a test turns them on: the sky stays clear.
            Config<bool>("lycans.weather", "Général", "TirageChaqueMatin").Value = false;
            Config<bool>("lycans.halloween", "Général", "Active").Value = false;
        }

        /// <summary>Writes ModeDev into Lycans Core's config file, as a player would.</summary>
        public static void SetDevMode(bool on)
        {
            string path = Path.Combine(BepInEx.Paths.ConfigPath, "lycans.core.cfg");
            Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
            string text = File.Exists(path) ? File.ReadAllText(path) : "[Général]\n\nModeDev = false\n";
            File.WriteAllText(path, System.Text.RegularExpressions.Regex.Replace(text, @"ModeDev = \w+", "ModeDev = " + (on ? "true" : "false")));
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(Lines.Count));
        }

        /// <summary>Runs host commands (examples/Host), one a line, as a player would type them.</summary>
        public static void Run(params string[] lines)
        {
            foreach (string line in lines) Host.Commands.Run(line);
        }

        /// <summary>What the host's "screen" command prints: what the local player sees, one line each.</summary>
        public static string[] Seen()
        {
            TextWriter console = Console.Out;
            var seen = new StringWriter();
            Console.SetOut(seen);
            try { Run("screen"); }
            finally { Console.SetOut(console); }
            return seen.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>A fresh round: back to the pre-game, then the hunt starts.</summary>
        public static void Round() => Run("state Pregame", "state Play");

        public static PlayerController Player(string nameOrNumber) => LycansGame.Player(nameOrNumber);

        /// <summary>The host clicks these entries of the Administration menu (F10), opened afresh and shut after (Escape).</summary>
        public static void Admin(params string[] labels)
        {
            Run("key Escape", "key F10");
            foreach (string label in labels) Run("click " + label);
            Run("key Escape");
        }

        /// <summary>The host's clock set to each hour in turn, a frame each (day/night changes run as the game's do).</summary>
        public static void Clock(params float[] hours)
        {
            foreach (float hour in hours)
            {
                GameManager.LightingManager.TimeOfDay = hour;
                Run("frames 1");
            }
        }

        /// <summary>The player is handed a potion of that effect (its class name in the game's effect table) and drinks it.</summary>
        public static void Drink(string player, string effect)
        {
            PlayerController drinker = Player(player);
            GameManager game = GameManager.Instance;
            int index = EffectManager.GetEffects().ToList().FindIndex(e => e != null && e.GetType().Name == effect);
            Potion potion = game.Runner.Spawn(game.potionPrefab, drinker.transform.position, Quaternion.identity, null, (r, o) => o.GetComponent<Potion>().Init(0, index));
            potion.Rpc_ClaimItem(drinker.Ref);
            drinker.UseItem();
            Run("frames 1");
        }

        /// <summary>Whether a fresh round's potions hold that effect (class name), with room for every effect.</summary>
        public static bool Drawn(string effect)
        {
            int count = GameManager.Instance.PotionsCount;
            GameManager.Instance.PotionsCount = 50;
            try { Round(); return GameManager.Instance._potionEffects.Any(e => e.GetType().Name == effect); }
            finally { GameManager.Instance.PotionsCount = count; }
        }

        private static List<string> _pool;

        /// <summary>Whether a fresh round's item draw holds that mod item (the keys Lycans Core hands to SpawnRandomItems).</summary>
        public static bool Pooled(string key)
        {
            if (_pool == null)
            {
                _pool = new List<string>();
                LycansMods.Shared.HookPipeline.Register("GameManager.SpawnRandomItems", -1000, "tests.pool", LycansMods.Shared.HookPhase.Before,
                    data => _pool = ((IDictionary<string, Action<Vector3, Quaternion>>)data["custom"]).Keys.ToList());
            }
            Round();
            return _pool.Contains(key);
        }

        /// <summary>Every potion effect running on anyone is taken off, as the game's PlayerEffectManager does.</summary>
        public static void Cure()
        {
            foreach (Effect effect in UnityEngine.Object.FindObjectsOfType<Effect>())
                LycansGame.Players.FirstOrDefault(p => p.Ref == effect.EffectPlayer)?.PlayerEffectManager.RemoveEffect(effect.Object.Id);
            Run("frames 1");
        }

        /// <summary>A plug-in's config entry, as bound in its Awake.</summary>
        public static BepInEx.Configuration.ConfigEntry<T> Config<T>(string guid, string section, string key)
        {
            BepInEx.Bootstrap.Chainloader.PluginInfos[guid].Instance.Config.TryGetEntry(section, key, out BepInEx.Configuration.ConfigEntry<T> entry);
            return entry;
        }

        public static int Mark => Lines.Count;
        public static IEnumerable<string> Since(int mark) => Lines.Skip(mark).ToList();
        public static bool Logged(int mark, string text) => Since(mark).Any(l => l.Contains(text));

        private sealed class Capture : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e) => Lines.Add(e.Source.SourceName + ": " + e.Data);
        }
    }

    /// <summary>The classes, then their tests, run in the order of their names: every run plays the one session alike.</summary>
    public class ByName : ITestCollectionOrderer, Xunit.Sdk.ITestCaseOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);

        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : ITestCase =>
            cases.OrderBy(c => c.TestMethod.Method.Name, StringComparer.Ordinal);
    }
}
