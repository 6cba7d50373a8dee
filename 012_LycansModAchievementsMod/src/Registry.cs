/*
 * Holds the achievement definitions and the player's profile, turns incoming events into counter,
 * set and progress changes, and decides unlocks and challenge tiers. Add and AddStat register
 * definitions and record every "op|key" string by hash, so TryResolve can map a hashed proposal
 * back to its operation and key. BeginGame snapshots the profile. Until CommitGame, "game."
 * counters and unlock requests are kept apart; CommitGame applies them, evaluates every definition
 * and saves, while AbortGame restores the snapshot. MarkDirty raises Changed and flags a save,
 * which Tick performs outside games at most every five seconds unless forced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LycansMods.Shared;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace LycansMod.AchievementsMod {
  internal static class Registry {
    public static readonly List<Def>       Defs  = new List<Def>();
    public static readonly Dictionary<string,Def> ById = new Dictionary<string,Def>();
    public static readonly List<ModInfo>   Mods  = new List<ModInfo>();
    public static readonly List<StatDef>   Stats = new List<StatDef>();
    public static Profile Profile = new Profile();

    public static void Add(Def d) {
      Def old;
      // Re-adding an existing id replaces the definition at its old position, so Defs keeps its
      // order and never holds two entries for one id.
      if (ById.TryGetValue(d.Id, out old)) Defs[Defs.IndexOf(old)] = d; else Defs.Add(d);
      ById[d.Id] = d;
      // Tiers are sorted ascending because NextGoal indexes them by level and Evaluate counts
      // reached tiers; {10,1,5} becomes {1,5,10}.
      if (d.Tiers != null) Array.Sort(d.Tiers);
      Hash("unlock", d.Id);
      if (d.Counter != null)     Known(d.Counter);
      if (d.GameCounter != null) Known(d.GameCounter);
    }
    public static void AddMod(ModInfo m) { Mods.Add(m); }
    public static void AddStat(StatDef s) {
      Stats.Add(s);
      if (s.Key != null) Known(s.Key);
      // The second element of each bar is treated as a counter key.
      if (s.Bars != null) foreach (var b in s.Bars) Known(b[1]);
    }
    // Every key a proposal may name, plus unlock ids. Anything else is ignored.
    public static void Known(string key) { Hash("inc", key); Hash("max", key); }
    /// <summary>
    /// The full "op|key" string is stored under its hash; a later string with the same hash
    /// overwrites the earlier one.
    /// </summary>
    public static void Hash(string op, string key) { ByHash[ModProposals.Hash(op + "|" + key)] = op + "|" + key; }
    public static bool TryResolve(int hash, out string op, out string key) {
      op = key = null; string s; if (!ByHash.TryGetValue(hash, out s)) return false;
      // Splits at the first '|': "inc|a|b" gives op "inc" and key "a|b".
      int i = s.IndexOf('|'); op = s.Substring(0, i); key = s.Substring(i + 1); return true;
    }
    public static bool IsVisible(Def d) {
      // A Visible predicate that throws hides the definition instead of failing the caller.
      try { if (d.Visible != null && !d.Visible()) return false; } catch { return false; }
      if (d.Mod == null) return true;
      var m = Mods.FirstOrDefault(x => x.Id == d.Mod);
      // A definition tied to a mod id that was never registered stays hidden.
      return m != null && m.Installed;
    }
    /// <summary>
    /// A challenge counts as unlocked once its first tier is reached.
    /// </summary>
    public static bool IsUnlocked(Def d) { return !d.IsChallenge ? Profile.Unlocked.ContainsKey(d.Id) : Level(d) > 0; }
    public static int  Level(Def d)      { int v; return Profile.TierLevel.TryGetValue(d.Id, out v) ? v : 0; }
    public static bool IsComplete(Def d) { return !d.IsChallenge ? IsUnlocked(d) : Level(d) >= d.Tiers.Length; }
    public static long GameValue(string key) { long v; return key != null && Game.TryGetValue(key, out v) ? v : 0; }
    public static long ProgressOf(Def d) {
      // Sources are checked in order: set size, game counter, profile counter, then the
      // definition's own progress entry.
      if (d.Set != null) return Profile.SetOf(d.Set).Count;
      if (d.GameCounter != null) return GameValue(d.GameCounter);
      if (d.Counter != null) return Profile.Get(d.Counter);
      long v; return Profile.Progress.TryGetValue(d.Id, out v) ? v : 0;
    }
    /// <summary>
    /// The level is clamped to the last tier; with tiers {1,5,10}, level 1 gives 5 and level 3
    /// still gives 10.
    /// </summary>
    public static long NextGoal(Def d) { return d.IsChallenge ? d.Tiers[Math.Min(Level(d), d.Tiers.Length - 1)] : d.GoalValue; }
    public static List<Def> NearlyDone(int count) {
      var list = new List<KeyValuePair<Def,float>>();
      foreach (var d in Defs) {
        // Definitions driven by a game counter are skipped, since those values are cleared at each
        // BeginGame.
        if (!IsVisible(d) || IsComplete(d) || d.GameCounter != null) continue;
        if (d.Hidden && !IsUnlocked(d)) continue;
        // Goals of 0 or 1 are skipped, which also rules out dividing by zero.
        long goal = NextGoal(d); if (goal <= 1) continue;
        float pct = (float)ProgressOf(d) / goal;
        // Progress 7 of 10 gives 0.7 and is kept; 10 of 10 gives 1.0 and is left out.
        if (pct >= 0.5f && pct < 1f) list.Add(new KeyValuePair<Def,float>(d, pct));
      }
      return list.OrderByDescending(p => p.Value).Take(count).Select(p => p.Key).ToList();
    }
    public static int Renown {
      // Challenges earn their Points once per reached tier, other achievements once when unlocked.
      get { return Defs.Where(IsVisible).Sum(d => d.IsChallenge ? Level(d) * d.Points : (IsUnlocked(d) ? d.Points : 0)); }
    }
    public static void Totals(out int done, out int total) {
      done = total = 0;
      foreach (var d in Defs.Where(IsVisible)) { total += d.IsChallenge ? d.Tiers.Length : 1; done += d.IsChallenge ? Math.Min(Level(d), d.Tiers.Length) : (IsUnlocked(d) ? 1 : 0); }
    }
    public static event Action Changed;

    // -------------------------------------------------------------- events

    public static void Apply(string op, string key, string value, long n) {
      try {
        // Keys starting with "game." go to the per-game dictionary instead of the profile.
        bool gameScoped = key.StartsWith("game.", StringComparison.Ordinal);
        switch (op) {
          case "inc": if (gameScoped) Game[key] = GameValue(key) + n; else Profile.Counters[key] = Profile.Get(key) + n; break;
          case "max": if (gameScoped) { if (n > GameValue(key)) Game[key] = n; } else if (n > Profile.Get(key)) Profile.Counters[key] = n; break;
          case "set": if (value == null) return;
            List<string> set; if (!Profile.Sets.TryGetValue(key, out set)) Profile.Sets[key] = set = new List<string>();
            // A value already in the set returns before MarkDirty, so nothing is flagged.
            if (set.Contains(value)) return; set.Add(value); break;
          case "progress": long c; Profile.Progress[key] = (Profile.Progress.TryGetValue(key, out c) ? c : 0) + n; break;
          // Unlocks are only queued; CommitGame applies them, while AbortGame and Reset drop them.
          // Unknown ids are ignored.
          case "unlock": if (!ById.ContainsKey(key)) return; PendingUnlocks.Add(key); break;
          default: return;
        }
        MarkDirty();
      } catch (Exception e) { Log.Error("[Achievements] Événement « " + op + " " + key + " » en erreur : " + e); }
    }
    /// <summary>
    /// Unlike SetCounter, this neither marks dirty nor raises Changed.
    /// </summary>
    public static void SetGame(string key, long value) { Game[key] = value; }
    public static void SetCounter(string key, long value) { Profile.Counters[key] = value; MarkDirty(); }

    // --------------------------------------------------------------- games

    public static bool InGame { get; private set; }

    public static void BeginGame() {
      if (InGame) AbortGame();   // a new game without a save prompt: the previous one did not end
      // Runs while InGame is still false, so Tick is not blocked and can save.
      Tick(true);                // make sure the loaded profile is already on disk
      _snapshot = Profile.ToJson();
      Game.Clear(); InGame = true;
      MarkDirty();
    }
    public static void CommitGame() {
      if (!InGame) return;
      InGame = false;
      LastGame.Clear();
      Toasts.BeginRecap();
      // Renown is read before any unlock so the recap can report the gain.
      int renown = Renown;
      foreach (var id in PendingUnlocks) { Def d; if (ById.TryGetValue(id, out d)) Unlock(d, false); }
      PendingUnlocks.Clear();
      foreach (var d in Defs) {
        if (d.Condition != null && !d.IsChallenge && !IsUnlocked(d)) {
          // A condition that throws counts as not met.
          bool ok = false; try { ok = d.Condition(); } catch (Exception e) { Log.Warning("[Achievements] Condition de « " + d.Id + " » en erreur : " + e.Message); }
          if (ok) Unlock(d, false);
        }
        Evaluate(d, false);
      }
      LycansMod.AchievementsMod.Defs.UpdateMeta();
      // The meta achievements measure the whole profile: re-check them now.
      foreach (var d in Defs) if (d.IsChallenge && (d.Counter == "renown" || d.Counter == "completion_pct")) Evaluate(d, false);
      int gained = Renown - renown;
      Log.Info("[Achievements] Partie enregistrée : " + LastGame.Count + " succès / palier(s), +" + gained + " renommée.");
      Toasts.ShowRecap(gained);
      // _dirty is forced so Tick(true) saves even when nothing changed; InGame is already false,
      // so Tick is not blocked.
      _snapshot = null; _dirty = true; Tick(true);
      if (Changed != null) Changed();
    }
    public static void AbortGame() {
      if (!InGame) return;
      InGame = false;
      // Restores the profile as it stood at BeginGame, discarding all progress made during the
      // game.
      if (_snapshot != null) Profile = Profile.FromJson(_snapshot);
      _snapshot = null;
      Game.Clear(); PendingUnlocks.Clear();
      Log.Info("[Achievements] Partie non terminée : rien n'est compté.");
      MarkDirty();
    }
    public static void EvaluateAll(bool silent) { foreach (var d in Defs) Evaluate(d, silent); }

    // The profile as it stood when the game began: abandoning the game restores it.
    static JObject _snapshot;

    /// <summary>
    /// For a challenge, reached is how many tiers the progress meets; with tiers {1,5,10}, progress
    /// 6 and level 1, reached is 2 and only level 2 gets a date and a toast. Levels never go down,
    /// because reached at or below the current level returns early.
    /// </summary>
    static void Evaluate(Def d, bool silent) {
      if (d.IsChallenge) {
        long v = ProgressOf(d);
        int reached = d.Tiers.Count(t => v >= t), cur = Level(d);
        if (reached <= cur) return;
        Dictionary<int,string> dates;
        if (!Profile.TierDates.TryGetValue(d.Id, out dates)) Profile.TierDates[d.Id] = dates = new Dictionary<int,string>();
        for (int lvl = cur + 1; lvl <= reached; lvl++) {
          dates[lvl] = DateTime.UtcNow.ToString("o");
          if (!silent && IsVisible(d)) { Toasts.Unlocked(d, lvl); LastGame.Add(d.Id); }
        }
        Profile.TierLevel[d.Id] = reached;
        MarkDirty();
        return;
      }
      // A plain achievement needs a positive Goal or a GoalFn to be checked here.
      if (d.Goal <= 0 && d.GoalFn == null) return;
      long goal = d.GoalValue;
      if (goal > 0 && ProgressOf(d) >= goal) Unlock(d, silent);
    }
    static readonly Dictionary<string,long>  Game  = new Dictionary<string,long>();
    static readonly HashSet<string>          PendingUnlocks = new HashSet<string>();
    public static readonly HashSet<string>   LastGame = new HashSet<string>();

    static void Unlock(Def d, bool silent) {
      // Challenges never go through here, and an id already unlocked keeps its first date.
      if (d.IsChallenge || Profile.Unlocked.ContainsKey(d.Id)) return;
      Profile.Unlocked[d.Id] = DateTime.UtcNow.ToString("o");
      Log.Info("[Achievements] Succès débloqué : " + d.Name + ".");
      if (!silent && IsVisible(d)) { Toasts.Unlocked(d, 0); LastGame.Add(d.Id); }
      MarkDirty();
    }
    // -------------------------------------------------------------- saving

    static readonly Dictionary<int,string> ByHash = new Dictionary<int,string>();
    static bool   _dirty;
    static float  _nextSave;
    public static void MarkDirty() { _dirty = true; if (Changed != null) Changed(); }

    public static void Tick(bool force = false) {
      if (InGame) return;   // a running game saves when it is committed
      // Forcing skips the five-second wait but still needs the dirty flag.
      if (!_dirty || (!force && Time.unscaledTime < _nextSave)) return;
      _dirty = false; _nextSave = Time.unscaledTime + 5f;
      Profile.Save();
    }

    public static void Reset() {
      Profile = new Profile();
      Game.Clear(); PendingUnlocks.Clear(); LastGame.Clear();
      // The snapshot is replaced by the empty profile, so aborting the current game cannot bring
      // old progress back.
      if (InGame) _snapshot = Profile.ToJson();   // an abandoned game must not come back
      Profile.Save(); MarkDirty();
      Log.Info("[Achievements] Profil réinitialisé.");
    }
  }
}
