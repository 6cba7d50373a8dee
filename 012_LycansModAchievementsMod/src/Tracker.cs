/*
 * Tracks achievement progress by wrapping game RPCs and methods with On.* hooks and by registering
 * callbacks with the game-state, lighting and loot rule lists; Install must run once to attach the
 * component and register them all. Each hook reads the state it needs before calling orig, always
 * calls orig, and only then compares and counts. A Pregame-to-Play transition resets per-game
 * fields, and a delayed coroutine records the local role, wolf count and map. Kills go through
 * OnKill, which the _dead set guards, and entering End runs Decide and then Registry.CommitGame.
 * Update polls talking time, playtime, distance, weather and potion effects, accumulating floats
 * and flushing whole units.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Fusion;
using LycansMods.Shared;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LycansMod.AchievementsMod;

// Suivi des succès : hooks du jeu, compteurs de carrière et compteurs de partie.
// Une mort n'est décidée qu'UNE fois (HashSet d'Index). `orig` est TOUJOURS appelé.
internal sealed class Tracker : MonoBehaviour
{
    /// <summary>
    /// Ordering values passed to the GameStateRules, LightingRules and LootRules registrations in
    /// Install and HookHost; the night callback uses a different value from the state callbacks.
    /// </summary>
    private const int RoundPriority = 950;
    private const int EndPriority = 950;
    private const int PregamePriority = 950;
    private const int MeetingPriority = 950;
    private const int NightPriority = 26;
    private const int LootPriority = 905;

    /// <summary>
    /// Weather ids compared with WeatherHooks.Current as captured at nightfall, and season ids
    /// compared with SeasonHooks.Current in Decide.
    /// </summary>
    private const int StormWeather = 2;
    private const int FogWeather = 3;
    private const int SnowWeather = 4;
    private const int BloodMoonWeather = 100;
    private const int WinterSeason = 3;
    private const int HalloweenSeason = 4;

    /// <summary>
    /// Local role recorded by RecordStart three seconds into the round; Decide falls back to the
    /// live role when _roleKnown is still false.
    /// </summary>
    private PlayerController.PlayerRole _role;

    /// <summary>
    /// _night follows the last lighting callback; _aliveAtNight, _nightWeather and _nightMoon are
    /// captured at nightfall and checked at daybreak, so a night counts as survived only if the
    /// player was alive at both ends.
    /// </summary>
    private bool _night;
    private bool _aliveAtNight;
    /// <summary>
    /// Counts nightfalls since the round started; OnKill treats the value 1 as the first night.
    /// </summary>
    private int _nightIndex;
    private int _nightWeather = -1;
    private int _nightMoon = -1;

    /// <summary>
    /// _voted and _myVote are reset on every Meeting entry, so votes_cast rises at most once per
    /// meeting even if the vote is changed, while _myVote keeps the latest choice.
    /// </summary>
    private bool _talking;
    private bool _voted;
    private PlayerRef _myVote = PlayerRef.None;
    /// <summary>
    /// Set by the end-of-game RPC hooks and cleared in OnRoundStart; Decide prefers them to
    /// deducing the winner from survivors.
    /// </summary>
    private bool _endKnown;
    private bool _wolfWin;
    private bool _battleRoyale;
    private bool _roleKnown;

    /// <summary>
    /// Float accumulators in seconds or metres; Update flushes only whole units and keeps the
    /// fractional remainder.
    /// </summary>
    private float _gameStart;
    private float _distanceAcc;
    private float _playAcc;
    private float _talkAcc;
    /// <summary>
    /// Unscaled times at which the next weather probe and the next potion check may run.
    /// </summary>
    private float _nextSlow;
    private float _nextPotions;
    private Vector3 _lastPos;
    private bool _hasPos;

    /// <summary>
    /// _wolvesAtStart is counted in RecordStart, and _wolvesDead is incremented in OnKill for every
    /// wolf victim.
    /// </summary>
    private int _wolvesAtStart;
    private int _wolvesDead;
    /// <summary>
    /// Instance ids of effects already counted as drunk; cleared at each round start.
    /// </summary>
    private readonly HashSet<int> _seenEffects = new HashSet<int>();
    /// <summary>
    /// Player Index values whose death has already been processed this game, so a repeated kill
    /// call for the same player is ignored.
    /// </summary>
    private readonly HashSet<int> _dead = new HashSet<int>();
    /// <summary>
    /// Maps a debounce key to the unscaled time until which that key is blocked.
    /// </summary>
    private readonly Dictionary<string, float> _debounce = new Dictionary<string, float>();

    /// <summary>
    /// Component created by Install on the host object.
    /// </summary>
    private static Tracker _instance;

    private static PlayerController Local => PlayerController.Local;

    /// <summary>
    /// True only for a non-null behaviour whose network object exists and is valid; checked before
    /// reading networked properties.
    /// </summary>
    private static bool Spawned(NetworkBehaviour b) => b != null && b.Object != null && b.Object.IsValid;
    /// <summary>
    /// PlayerRef.None never matches, even when the local player is not spawned.
    /// </summary>
    private static bool IsLocal(PlayerRef r) => Spawned(Local) && r != PlayerRef.None && r == Local.Ref;
    // Les comptages n'ont de sens QUE dans une partie réelle : jamais au lobby.
    private static bool InGame => Registry.InGame;

    // Anti-rafale : une même clé ne compte qu'une fois par intervalle.
    private bool Once(string key, float seconds)
    {
        // A blocked call does not extend the window: after Once("kick", 0.3f) succeeds at 10.0, a
        // call at 10.2 returns false and one at 10.3 returns true again.
        if (_debounce.TryGetValue(key, out float until) && Time.unscaledTime < until)
            return false;
        _debounce[key] = Time.unscaledTime + seconds;
        return true;
    }

    /// <summary>
    /// Registers every callback and hook with the tracker captured as t; registering twice would
    /// stack the hooks.
    /// </summary>
    public static void Install(GameObject host)
    {
        // Adding the component makes Unity call Update on the host each frame.
        _instance = host.AddComponent<Tracker>();
        Tracker t = _instance;

        // Only a Play entry that comes straight from Pregame starts a round; returning to Play
        // from another state keeps the running game.
        GameStateRules.AfterEnter(GameState.EGameState.Play, RoundPriority,
            "Lycans Achievements", ctx => { if (ctx.From == GameState.EGameState.Pregame) t.OnRoundStart(); });
        GameStateRules.AfterEnter(GameState.EGameState.Meeting, MeetingPriority,
            "Lycans Achievements", _ => { t._voted = false; t._myVote = PlayerRef.None; });
        GameStateRules.AfterEnter(GameState.EGameState.End, EndPriority,
            "Lycans Achievements", _ => t.OnEndGame());
        // Going back to Pregame calls Registry.AbortGame, so a game that never reached End is not
        // committed.
        GameStateRules.AfterEnter(GameState.EGameState.Pregame, PregamePriority,
            "Lycans Achievements", _ => Registry.AbortGame());
        LightingRules.OnNightChanged(NightPriority, "Lycans Achievements", ctx => t.OnNightChanged(ctx.IsNightTime));

        HookPlayers(t);
        HookWorld(t);
        HookHost();
    }

    // ------------------------------------------------------------- joueurs

    private static void HookPlayers(Tracker t)
    {
        // Victim state is read before orig because the kill changes IsDead and may change the
        // other values; reads that throw keep the defaults.
        On.PlayerController.Rpc_Kill += (orig, self, killer) =>
        {
            bool climbing = false, wolfForm = false, trapped = false, wasAlive = false;
            // The default of 1 keeps the starvation branch (hunger at or below 0.5) from firing
            // when hunger could not be read.
            float hunger = 1f;
            Vector3 at = Vector3.zero;
            try
            {
                if (Spawned(self))
                {
                    wasAlive = !self.IsDead;
                    climbing = self.IsClimbing;
                    wolfForm = self.IsWolf;
                    trapped = self.IsTrapped;
                    hunger = self.Hunger;
                    at = self.transform.position;
                }
            }
            catch { }
            // orig runs whatever happened in the snapshot above.
            orig(self, killer);
            // Counts only an alive-to-dead transition of a spawned player during a real game.
            if (self == null || !InGame || !wasAlive || !Spawned(self) || !self.IsDead) return;
            Safe(() => t.OnKill(self, killer, climbing, wolfForm, hunger, trapped, at));
            // Trap assists are reported only where this peer has state authority over the victim.
            if (wasAlive && trapped && self.HasStateAuthority)
                Safe(() => TrapAssist(self, killer));
        };

        // Checks before orig whether the local player is aiming a loaded gun at a locked door,
        // since the interaction can change that state.
        On.PlayerController.Interact += (orig, self, isPrimary) =>
        {
            bool gunShot = false;
            try
            {
                if (InGame && self != null && self == Local && self.IsAiming && self.IsGunLoaded && self._gunTargetObject != null)
                {
                    Door d = self._gunTargetObject.GetComponent<Door>();
                    gunShot = d != null && d.IsLocked;
                }
            }
            catch { }
            orig(self, isPrimary);
            // A one-second debounce stops one shot from counting several times.
            if (gunShot && t.Once("lockshot", 1f))
            {
                Achievements.Increment("locks_shot");
                Achievements.Increment("game.locks_shot");
                if (self.Role == PlayerController.PlayerRole.Hunter)
                    Achievements.Increment("game.locks_shot_hunter");
            }
        };

        // Counts local shots; game.shots is read later for first_shot_kill, s_paranoid_sniper and
        // s_pacifist.
        On.PlayerController.Rpc_ShowShot += (orig, self) =>
        {
            orig(self);
            if (InGame && self != null && self == Local && t.Once("shot", 0.5f))
            {
                Achievements.Increment("shots_fired");
                Achievements.Increment("game.shots");
            }
        };
        // Wolf form is read before orig, because the damage can end it.
        On.PlayerController.Rpc_Damage += (orig, self, attacker) =>
        {
            bool wasWolf = false;
            try { wasWolf = Spawned(self) && self.IsWolf; } catch { }
            orig(self, attacker);
            if (!InGame || self == null) return;
            if (IsLocal(attacker))
            {
                // The debounce key includes the victim Index, so hits on different players within
                // the same half second each count.
                if (t.Once("hit" + self.Index, 0.5f))
                {
                    Achievements.Increment("shots_hit");
                    Achievements.Increment("game.hits");
                    if (wasWolf) Achievements.Increment("wolf_form_hits");
                }
            }
            // Only a hit taken in wolf form starts the coroutine that checks 2.5 s later whether
            // the local player is still alive.
            if (self == Local && wasWolf && t.Once("hurt", 0.5f))
                t.StartCoroutine(t.SurvivedShot());
        };

        On.PlayerController.Rpc_VoteForPlayer += (orig, self, voted) =>
        {
            orig(self, voted);
            if (!InGame || self == null || self != Local) return;
            // Overwritten on each vote, so OnKill judges the final choice.
            t._myVote = voted;
            if (!t._voted)
            {
                t._voted = true;
                Achievements.Increment("votes_cast");
            }
        };
        // A skip clears _myVote so that no later vote death is credited; if a vote was already
        // cast in this meeting, votes_skipped is not counted.
        On.PlayerController.Rpc_SkipVote += (orig, self) =>
        {
            orig(self);
            if (!InGame || self == null || self != Local) return;
            t._myVote = PlayerRef.None;
            if (!t._voted)
            {
                t._voted = true;
                Achievements.Increment("votes_cast");
                Achievements.Increment("votes_skipped");
            }
        };
        // game.transforms is read back in Decide for the s_sheep check.
        On.PlayerController.Rpc_TransformWolf += (orig, self) =>
        {
            orig(self);
            if (InGame && self != null && self == Local && t.Once("transform", 1.5f))
            {
                Achievements.Increment("transforms");
                Achievements.Increment("game.transforms");
            }
        };
        On.PlayerController.Rpc_KickAnimation += (orig, self) =>
        {
            orig(self);
            if (InGame && self != null && self == Local && t.Once("kick", 0.3f))
            {
                Achievements.Increment("doors_kicked");
                Achievements.Increment("game.kicks");
            }
        };
        // Not gated by InGame, so hat changes in the lobby count too; the debounce key is per hat
        // value.
        On.PlayerController.Rpc_UpdateHat += (orig, self, hat) =>
        {
            orig(self, hat);
            if (self != null && self == Local && t.Once("hat" + hat, 0.5f))
            {
                Achievements.Increment("hats_changed");
                Achievements.AddToSet("hats_worn", Defs.HatName(self, hat));
            }
        };
        On.PlayerController.Rpc_UpdateTalking += (orig, self, talking) =>
        {
            orig(self, talking);
            if (self != null && self == Local) t._talking = talking;
        };

        // Fin de partie : victoire des loups annoncée par le RPC.
        On.GameManager.Rpc_EndGame += (orig, runner, wolfWin) =>
        {
            // Both end RPCs record the outcome after orig; OnRoundStart clears the flags again.
            orig(runner, wolfWin);
            t._endKnown = true;
            t._wolfWin = wolfWin;
        };
        On.GameManager.Rpc_EndGameBattleRoyale += (orig, runner) =>
        {
            orig(runner);
            t._endKnown = true;
            t._battleRoyale = true;
        };
    }

    /// <summary>
    /// Counts local interactions with doors, ladders, items and loot, each gated by InGame and by
    /// the actor being local.
    /// </summary>
    private static void HookWorld(Tracker t)
    {
        On.Door.Rpc_Interact += (orig, self, actor) =>
        {
            orig(self, actor);
            if (InGame && IsLocal(actor) && t.Once("door", 0.4f))
            {
                Achievements.Increment("doors_used");
                Achievements.Increment("game.doors");
            }
        };
        On.Ladder.Rpc_RequestClimb += (orig, self, actor) =>
        {
            orig(self, actor);
            if (InGame && IsLocal(actor) && t.Once("ladder", 1f))
            {
                Achievements.Increment("ladders_climbed");
                Achievements.Increment("game.ladders");
            }
        };
        // Objets distincts ramassés.
        On.Item.Rpc_ClaimItem += (orig, self, claimer) =>
        {
            // Item type names go to item_types when listed in Defs.NativeItems and to
            // item_types_mod otherwise.
            orig(self, claimer);
            if (InGame && self != null && IsLocal(claimer))
            {
                string item = Defs.ItemName(self.GetType().Name);
                Achievements.AddToSet(Array.IndexOf(Defs.NativeItems, item) >= 0 ? "item_types" : "item_types_mod", item);
            }
        };
        // Availability and map id are read before orig, since collecting can make the loot
        // unavailable; only available loot counts, into a set per map.
        On.Loot.Rpc_Collect += (orig, self, actor) =>
        {
            bool avail = false;
            int mapKey = 0;
            try { avail = Spawned(self) && self.Available; mapKey = self.GetMapID(); } catch { }
            orig(self, actor);
            if (InGame && avail && IsLocal(actor)) Achievements.AddToSet("loot_" + mapKey, Defs.LootName(self));
        };
    }

    /// <summary>
    /// Credits other players through Achievements.ReportTo; the portal, trap and item hooks act
    /// only where this peer holds state authority.
    /// </summary>
    private static void HookHost()
    {
        LootRules.After(LootPriority, "Lycans Achievements", ctx =>
        {
            PlayerController p = ctx.Player;
            if (p == null) return;
            Achievements.ReportTo(p, "inc", "loots_picked");
            Achievements.ReportTo(p, "inc", "game.loots");
            if (ctx.Score > 0) Achievements.ReportTo(p, "inc", "harvest_points", ctx.Score);
            // Wolves get no food credit even when the loot restores hunger.
            if (ctx.Hunger > 0 && p.Role != PlayerController.PlayerRole.Wolf)
            {
                Achievements.ReportTo(p, "inc", "food_eaten");
                Achievements.ReportTo(p, "inc", "game.food");
            }
            // Rarity is clamped to 0..3: a rarity of 5 counts as loot_r3 and as gold loot, and
            // missing loot counts as loot_r0.
            int rarity = ctx.Loot != null ? Mathf.Clamp(ctx.Loot.rarity, 0, 3) : 0;
            Achievements.ReportTo(p, "inc", "game.loot_r" + rarity);
            Achievements.ReportTo(p, "inc", "loot_r" + rarity);
            if (rarity >= 3)
            {
                Achievements.ReportTo(p, "inc", "gold_loots");
                Achievements.ReportTo(p, "inc", "game.gold_loots");
            }
        });

        // Authority and Active are read before orig; the entry is credited only when the portal
        // was active before and is inactive after this call.
        On.Portal.OnTriggerEnter += (orig, self, other) =>
        {
            bool authority = false, open = false;
            try { authority = Spawned(self) && self.HasStateAuthority; open = authority && self.Active; } catch { }
            orig(self, other);
            if (!authority || !open || other == null) return;
            Safe(() =>
            {
                PlayerController p = other.GetComponent<PlayerController>();
                if (p == null || self.Active) return;
                Achievements.ReportTo(p, "inc", "portals_taken");
                Achievements.ReportTo(p, "inc", "game.portals");
            });
        };
        // Compares the trapped player before and after orig, so only a new capture is reported.
        On.Trap.OnTriggerEnter += (orig, self, other) =>
        {
            bool authority = false;
            PlayerRef before = PlayerRef.None;
            try { authority = Spawned(self) && self.HasStateAuthority; if (authority) before = self.TrappedPlayer; } catch { }
            orig(self, other);
            if (!authority) return;
            Safe(() =>
            {
                PlayerRef nowRef = self.TrappedPlayer;
                if (nowRef == before || nowRef == PlayerRef.None) return;
                PlayerController victim = PlayerRegistry.GetPlayer(nowRef);
                PlayerController owner = PlayerRegistry.GetPlayer(self.Owner);
                bool wolf = victim != null && victim.Role == PlayerController.PlayerRole.Wolf;
                Achievements.ReportTo(victim, "inc", "trapped");
                Achievements.ReportTo(victim, "inc", "game.trapped");
                // Zones are told only when the trap belongs to someone other than the victim.
                if (owner != null && owner != victim) Zones.OnTrap(owner, victim, self.transform.position);
                if (wolf)
                    Achievements.ReportTo(victim, "unlock", "s_wolf_trapped");
                if (owner != null && owner != victim)
                {
                    Achievements.ReportTo(owner, "inc", "trap_catches");
                    Achievements.ReportTo(owner, "inc", "game.trap_catches");
                    if (wolf)
                    {
                        Achievements.ReportTo(owner, "inc", "trap_wolves");
                        Achievements.ReportTo(owner, "inc", "game.trap_wolves");
                    }
                }
            });
        };
        // Each item type reports its own use key, its game.* copy and items_used.
        On.SmokeItem.ItemTriggered += (orig, self) => { orig(self); Used(self, "use_smoke"); };
        On.SpyglassItem.ItemTriggered += (orig, self) => { orig(self); Used(self, "use_spyglass"); };
        On.TrapItem.ItemTriggered += (orig, self) => { orig(self); Used(self, "use_trap"); };
        On.LockItem.ItemTriggered += (orig, self) => { orig(self); Used(self, "use_lock"); };
        On.KeyItem.ItemTriggered += (orig, self) => { orig(self); Used(self, "use_key"); };
    }

    /// <summary>
    /// Credits the item's owner, resolved through PlayerRegistry, only where this peer has state
    /// authority over the item.
    /// </summary>
    private static void Used(Item item, string key)
    {
        Safe(() =>
        {
            if (!Spawned(item) || !item.HasStateAuthority) return;
            PlayerController owner = PlayerRegistry.GetPlayer(item.Owner);
            Achievements.ReportTo(owner, "inc", key);
            Achievements.ReportTo(owner, "inc", "game." + key);
            Achievements.ReportTo(owner, "inc", "items_used");
        });
    }

    // Une erreur du suivi est journalisée sans interrompre le jeu.
    private static void Safe(Action action)
    {
        // Only the message is logged; the exception is swallowed, so the rest of the wrapped
        // action is skipped while the game code keeps running.
        try { action(); }
        catch (Exception ex) { Log.Warning("[Achievements] Suivi en erreur : " + ex.Message); }
    }

    // ------------------------------------------------------------- partie

    private void OnRoundStart()
    {
        // Distance and playtime accumulators are not cleared here, so their fractions carry into
        // the next game.
        Registry.BeginGame();
        Zones.NewGame();
        Achievements.SetSoloWinners(null);
        _gameStart = Time.unscaledTime;
        _wolvesDead = 0;
        _nightIndex = 0;
        _talkAcc = 0f;
        _hasPos = _endKnown = _wolfWin = _battleRoyale = _roleKnown = false;
        _night = false;
        _dead.Clear();
        _seenEffects.Clear();
        // Role, wolf count and map are recorded after a delay rather than here.
        StartCoroutine(RecordStart());
    }

    // Le rôle n'est définitif qu'après le tirage du début de manche.
    private IEnumerator RecordStart()
    {
        // The delay gives the role draw time to finish.
        yield return new WaitForSeconds(3f);
        PlayerController p = Local;
        GameManager gm = GameManager.Instance;
        // If the round ended or the objects are gone, nothing is recorded and _roleKnown stays
        // false.
        if (!InGame || !Spawned(p) || !Spawned(gm)) yield break;
        _role = p.Role;
        _roleKnown = true;
        _battleRoyale = gm.BattleRoyale;

        int wolves = 0;
        // Wolves are counted by native role across all registered players.
        PlayerRegistry.ForEach(pl => { if (pl != null && pl.Role == PlayerController.PlayerRole.Wolf) wolves++; });
        _wolvesAtStart = wolves;
        Registry.SetGame("game.wolves_start", wolves);

        foreach (string role in Roles(p))
            Achievements.AddToSet("roles_played", Defs.RoleName(role));
        string native = Native(_role);
        Achievements.AddToSet("native_roles", Defs.RoleName(native));

        int mapID = gm.MapID;
        Achievements.Increment("map_" + mapID);
        Achievements.AddToSet("maps_played", Defs.MapName(mapID));
        int season = SeasonHooks.Current;
        // The bounds check skips negative or unlisted season ids.
        if (season >= 0 && season < Defs.Seasons.Length) Achievements.AddToSet("seasons_played", Defs.Seasons[season]);
    }

    /// <summary>
    /// Returns the native role name followed by any extended roles not already in the list; for
    /// example, a Wolf with an extended primary role X yields Wolf then X.
    /// </summary>
    private static List<string> Roles(PlayerController p)
    {
        var roles = new List<string> { Native(p.Role) };
        if (ExtendedRoles.IsAvailable)
        {
            ExtendedRole prime = ExtendedRoles.Get(p);
            ExtendedRole second = ExtendedRoles.GetSecondary(p);
            if (prime != ExtendedRole.None && !roles.Contains(prime.ToString())) roles.Add(prime.ToString());
            if (second != ExtendedRole.None && second != ExtendedRole.None
                && !roles.Contains(second.ToString())) roles.Add(second.ToString());
        }
        return roles;
    }

    // Nom natif du rôle ; tout ce qui n'est ni loup, ni chasseur, ni alchimiste
    // est villageois.
    private static string Native(PlayerController.PlayerRole role)
    {
        // Maps roles other than Wolf, Hunter and Alchemist to Villager.
        switch (role)
        {
            case PlayerController.PlayerRole.Wolf: return "Wolf";
            case PlayerController.PlayerRole.Hunter: return "Hunter";
            case PlayerController.PlayerRole.Alchemist: return "Alchemist";
            default: return "Villager";
        }
    }

    /// <summary>
    /// Nightfall captures the conditions, and daybreak judges the night that just ended.
    /// </summary>
    private void OnNightChanged(bool night)
    {
        PlayerController p = Local;
        if (!InGame || !Spawned(p)) return;

        if (night)
        {
            _night = true;
            _nightIndex++;
            _aliveAtNight = !p.IsDead;
            // Conditions capturées à la tombée du soir.
            _nightWeather = WeatherHooks.Current;
            _nightMoon = MoonHooks.Phase;
            // Resets the per-night kill counter that blood_feast reads at daybreak.
            Registry.SetGame("game.night_kills", 0);
        }
        else if (_night)
        {
            _night = false;
            // A day that does not follow a night seen in this game is ignored, as is a night the
            // player did not survive from start to end.
            if (!_aliveAtNight || p.IsDead) return;
            Achievements.Increment("nights_survived");
            Achievements.Increment("game.nights");
            Zones.OnNightSurvived(p);
            // blood_feast needs two or more night kills during a BloodMoonWeather night.
            if (Registry.GameValue("game.night_kills") >= 2 && _nightWeather == BloodMoonWeather)
                Achievements.Increment("game.blood_feast");
            Achievements.Unlock("first_night");
            if (_nightWeather == StormWeather) Achievements.Unlock("m_storm");
            if (_nightWeather == SnowWeather) Achievements.Unlock("m_snow_night");
            if (_nightWeather == FogWeather) Achievements.Unlock("m_fog_night");
            if (_nightWeather == BloodMoonWeather) Achievements.Unlock("blood_moon");
            // Moon phase 0 counts only when the night was not a blood moon.
            if (_nightMoon == 0 && _nightWeather != BloodMoonWeather) Achievements.Unlock("in_the_dark");
            if (_nightMoon == 4) Achievements.Unlock("m_full_moon");
        }
    }

    // Un joueur tué dans un piège crédite le poseur du piège.
    private static void TrapAssist(PlayerController victim, PlayerRef killerRef)
    {
        // Scans every Trap in the scene; the first one holding the victim decides, and the method
        // returns there even when no credit is given.
        foreach (Trap trap in Object.FindObjectsOfType<Trap>())
        {
            if (!Spawned(trap) || trap.TrappedPlayer != victim.Ref) continue;
            PlayerController owner = PlayerRegistry.GetPlayer(trap.Owner);
            if (owner == null || owner == victim) return;
            bool wolf = victim.Role == PlayerController.PlayerRole.Wolf;
            // Wolf victims count as assists, and any other victim counts as a bad assist.
            Achievements.ReportTo(owner, "inc", wolf ? "trap_assists" : "trap_assists_bad");
            Achievements.ReportTo(owner, "inc", wolf ? "game.trap_assists" : "game.trap_assists_bad");
            // The extra counter applies when the trap owner also made the kill.
            if (killerRef != PlayerRef.None && killerRef == owner.Ref)
                Achievements.ReportTo(owner, "inc", "game.trap_and_kill");
            return;
        }
    }

    // Effets actifs SUR le joueur ; clés de Defs.
    private static List<string> ActiveEffects(PlayerController p)
    {
        // Duplicate keys are kept, so two live instances of the same effect count twice.
        var list = new List<string>();
        foreach (Effect e in Object.FindObjectsOfType<Effect>())
        {
            if (!Spawned(e) || e.EffectPlayer != p.Ref || e.IsDespawning()) continue;
            list.Add(Defs.EffectKey(e.GetType().Name));
        }
        return list;
    }

    private void OnKill(PlayerController victim, PlayerRef killerRef,
                        bool climbing, bool victimWolfForm, float hunger, bool trapped, Vector3 at)
    {
        // HashSet.Add returns false for an Index already processed this game.
        if (!_dead.Add(victim.Index)) return;
        PlayerController me = Local;
        // A death while the game is in Meeting is treated as a vote death.
        bool vote = GameManager.State.Current == GameState.EGameState.Meeting;
        bool wolf = victim.Role == PlayerController.PlayerRole.Wolf;

        // Counts every wolf death, whoever the killer is; perfect_pack needs this to stay zero.
        if (wolf) _wolvesDead++;

        if (victim == me)
        {
            Achievements.Increment("deaths");
            if (vote)
            {
                Achievements.Increment("deaths_vote");
                if (!wolf) Achievements.Unlock("innocent");
            }
            else if (killerRef == PlayerRef.None && hunger <= 0.5f)
            {
                Achievements.Increment("deaths_starve");
                Achievements.Unlock("s_starved");
            }
            if (_night && _nightIndex == 1) Achievements.Unlock("s_first_victim");
            Zones.OnLocalDeath(me);
            Achievements.SetMax("game.death_effects", ActiveEffects(me).Count);
            if (climbing && killerRef != PlayerRef.None) Achievements.Unlock("s_ladder_victim");
        }

        // Vote outcomes are judged for others only, against the local player's latest vote in this
        // meeting.
        if (vote && victim != me && _myVote != PlayerRef.None && victim.Ref == _myVote)
        {
            if (wolf)
            {
                Achievements.Increment("votes_right");
                Achievements.Increment("game.votes_right");
                Achievements.Unlock("good_nose");
            }
            else
            {
                Achievements.Increment("votes_wrong");
                Achievements.Increment("game.votes_wrong");
                Achievements.Unlock("miscarriage");
            }
        }

        PlayerController killer = killerRef != PlayerRef.None ? PlayerRegistry.GetPlayer(killerRef) : null;
        // Everything below is for kills by the local player, excluding self-kills.
        if (killer == null || killer != me || victim == me) return;

        Achievements.Increment("kills_total");

        // Potions actives sur SOI au moment du kill.
        List<string> myEffects = ActiveEffects(me);
        // The tag splits per-game kill keys by role: an Alchemist killing at night increments
        // game.okill_night.
        string tag = me.Role == PlayerController.PlayerRole.Wolf ? "w" : me.Role == PlayerController.PlayerRole.Hunter ? "h" : "o";
        foreach (string fx in myEffects) Achievements.Increment("game." + tag + "kill_fx_" + fx);
        Achievements.SetMax("game." + tag + "kill_max_fx", myEffects.Count);
        // The current weather id is appended to the key.
        Achievements.Increment("game." + tag + "kill_w" + WeatherHooks.Current);
        Achievements.Increment("game." + tag + (_night ? "kill_night" : "kill_day"));
        if (trapped) Achievements.Increment("game." + tag + "kill_trapped");
        if (me.IsClimbing) Achievements.Increment("game." + tag + "kill_from_ladder");
        // Premier tir de la partie qui tue un loup.
        if (Registry.GameValue("game.lycans_shot") == 0 && tag == "h" && wolf
            && Registry.GameValue("game.shots") <= 1) Achievements.Increment("game.first_shot_kill");
        Zones.OnLocalKill(me, at, wolf, tag == "h");

        if (me.Role == PlayerController.PlayerRole.Wolf)
        {
            Achievements.Increment("kills_lycan");
            Achievements.Increment("game.kills");
            Achievements.Unlock("first_blood");
            if (_night)
            {
                Achievements.Increment("game.night_kills");
                // The maximum is taken after the increment, so it includes this kill.
                Achievements.SetMax("game.best_night_kills", Registry.GameValue("game.night_kills"));
            }
            if (climbing)
            {
                Achievements.Increment("kills_ladder");
                Achievements.Unlock("ladder_kill");
            }
            if (victim.Role == PlayerController.PlayerRole.Hunter)
            {
                Achievements.Unlock("hunt_the_hunter");
                Achievements.Increment("game.kill_hunter");
            }
            if (victim.Role == PlayerController.PlayerRole.Alchemist)
            {
                Achievements.Unlock("no_more_potions");
                Achievements.Increment("game.kill_alchemist");
            }
        }
        else if (me.Role == PlayerController.PlayerRole.Hunter)
        {
            // Hunter kills are split by the victim's native role: wolves and everyone else.
            if (wolf)
            {
                Achievements.Increment("lycans_shot");
                Achievements.Increment("game.lycans_shot");
                Achievements.Unlock("one_bullet");
                // Paranoïa sur le chasseur au moment du KILL.
                if (HasEffect(me, "Paranoia")) Achievements.Increment("game.paranoia_kills");
                if (victimWolfForm) Achievements.Unlock("silver_bullet");
            }
            else
            {
                Achievements.Increment("villagers_shot");
                Achievements.Increment("game.villagers_shot");
                Achievements.Unlock("blunder");
            }
        }
    }

    // Toujours en vie 2,5 s après avoir été touché sous forme de loup.
    private IEnumerator SurvivedShot()
    {
        // The coroutine started from the damage hook unlocks thick_skin only if the local player
        // is still alive after the delay.
        yield return new WaitForSeconds(2.5f);
        PlayerController p = Local;
        if (InGame && Spawned(p) && !p.IsDead)
            Achievements.Unlock("thick_skin");
    }

    private void OnEndGame()
    {
        PlayerController local = Local;
        GameManager game = GameManager.Instance;
        if (!InGame) return;
        // Without a local player or game manager, the game is aborted rather than committed.
        if (!Spawned(local) || !Spawned(game)) { Registry.AbortGame(); return; }
        // The game is committed even if Decide throws, because Safe catches the error.
        Safe(() => Decide(local, game));
        Registry.CommitGame();
    }

    private void Decide(PlayerController local, GameManager game)
    {
        // Duration is in whole seconds, truncated.
        long duration = (long)(Time.unscaledTime - _gameStart);

        Achievements.Increment("games_played");
        if (SeasonHooks.Current == HalloweenSeason) Achievements.Increment("halloween_games");
        Achievements.SetMax("longest_game", duration);
        Achievements.Unlock("first_game");
        if (!_roleKnown) _role = local.Role; // rôle non relevé au début de manche

        // Camp gagnant : annoncé par le RPC de fin, sinon déduit des vivants.
        int wolvesAlive = 0;
        int othersAlive = 0;
        PlayerRegistry.ForEach(p =>
        {
            if (p == null || p.IsDead) return;
            if (p.Role == PlayerController.PlayerRole.Wolf) wolvesAlive++; else othersAlive++;
        });
        bool harvest = game.Score >= game.MaxScore;
        // Without an end RPC, wolves win when the score is below MaxScore and a wolf is alive: a
        // score of 80 of 100 with one living wolf is a wolf win, while 100 of 100 never is.
        bool wolvesWon = _endKnown ? _wolfWin : (!harvest && wolvesAlive > 0);
        // Extended roles, when available, decide the team; otherwise only the native Wolf role
        // counts as wolf side.
        bool wolfSide = ExtendedRoles.IsAvailable
            ? ExtendedRoles.IsWolfTeam(local) : _role == PlayerController.PlayerRole.Wolf;
        // In battle royale, winning means being alive at the end.
        bool won = _battleRoyale ? !local.IsDead : wolfSide == wolvesWon;

        // Gagnants SOLO publiés par l'hôte : prioritaires quand ils existent.
        int[] soloWinners = Achievements.SoloWinners;
        // A non-empty solo winner list overrides everything: the local player won only if their
        // Index is in it.
        if (soloWinners != null && soloWinners.Length > 0) won = Array.IndexOf(soloWinners, local.Index) >= 0;
        Log.Info("[Achievements] Fin de partie : " + (_battleRoyale ? "battle royale" : wolvesWon ? "loups" : harvest ? "village (récolte)" : "village")
            + " ; " + (won ? "gagnée" : "perdue") + " (" + duration + " s).");

        // Rôles joués / gagnés, un compteur par rôle (natif et étendus).
        foreach (string role in Roles(local))
        {
            Achievements.Increment("role_" + role);
            Achievements.Unlock("play_" + role);
            if (won) { Achievements.Increment("wins_role_" + role); Achievements.Unlock("win_" + role); }
        }

        // A floor of 1 avoids division by zero; hunger 30 of 60 gives game.hunger_pct 50.
        int hungerMax = Mathf.Max(1, game.MaxHunger);
        Registry.SetGame("game.end", 1);
        Registry.SetGame("game.won", won ? 1 : 0);
        Registry.SetGame("game.alive", local.IsDead ? 0 : 1);
        Registry.SetGame("game.wolf_side", wolfSide ? 1 : 0);
        Registry.SetGame("game.wolves_win", wolvesWon ? 1 : 0);
        Registry.SetGame("game.harvest_win", !wolvesWon && harvest ? 1 : 0);
        Registry.SetGame("game.duration", duration);
        Registry.SetGame("game.hunger_pct", Mathf.RoundToInt(Mathf.Clamp01(local.Hunger / hungerMax) * 100f));
        Registry.SetGame("game.map", game.MapID);
        Registry.SetGame("game.role_" + Native(_role), 1);
        Registry.SetGame("game.season", SeasonHooks.Current);
        Registry.SetGame("game.players", PlayerRegistry.Count);

        // Rangs généraux : la carte, par id.
        if (game.MapID == 1) Achievements.Unlock("map_village");
        if (game.MapID == 2) Achievements.Unlock("map_castle");

        string hat = Defs.CurrentHat(local);
        Achievements.AddToSet("hats_worn", hat);
        Achievements.AddToSet("hats_played", hat);
        Achievements.AddToSet(won ? "hats_won" : "hats_lost", hat);
        // Only winter games touch this streak: a win adds one to the stored value and a loss
        // resets it to 0.
        if (SeasonHooks.Current == WinterSeason)
            Registry.SetCounter("winter_streak", won ? Registry.Profile.Get("winter_streak") + 1 : 0);

        // A loss stops here after resetting the win streak.
        if (!won)
        {
            Achievements.Increment("games_lost");
            Achievements.Unlock("first_loss");
            Registry.SetCounter("win_streak", 0);
            return;
        }

        Achievements.Increment("games_won");
        Achievements.Increment("wins_map_" + game.MapID);
        Achievements.Unlock("first_win");
        Registry.SetCounter("win_streak", Registry.Profile.Get("win_streak") + 1);
        // The best streak takes the value read back from the profile after it was set.
        Achievements.SetMax("best_win_streak", Registry.Profile.Get("win_streak"));
        if (local.IsDead) Achievements.Unlock("posthumous");
        else Achievements.Unlock("win_alive");
        if (Registry.GameValue("game.loots") == 0 && !wolfSide)
            Achievements.Unlock("s_lazy");
        // Requires no talk left in the accumulator and no flushed game.talk seconds.
        if (_talkAcc <= 0f && Registry.GameValue("game.talk") == 0) Achievements.Unlock("s_silent");

        // Battle royale wins skip the wolf and village achievements.
        if (_battleRoyale)
        {
            Achievements.Increment("wins_br");
            Achievements.Unlock("br_win");
            return;
        }

        if (wolvesWon)
        {
            Achievements.Increment("wins_lycans");
            // lone_wolf needs the local wolf alive as the only living wolf, out of at least two at
            // the start.
            if (_role == PlayerController.PlayerRole.Wolf && !local.IsDead && wolvesAlive == 1 && _wolvesAtStart >= 2)
                Achievements.Unlock("lone_wolf");
            // Meute parfaite : aucun loup mort.
            if (_role == PlayerController.PlayerRole.Wolf && _wolvesDead == 0 && _wolvesAtStart >= 2)
                Achievements.Unlock("perfect_pack");
            // « Le mouton noir » : gagné sans changer de forme.
            if (_role == PlayerController.PlayerRole.Wolf && Registry.GameValue("game.transforms") == 0)
                Achievements.Unlock("s_sheep");
            return;
        }

        Achievements.Increment("wins_village");
        if (harvest) { Achievements.Increment("wins_harvest"); Achievements.Unlock("full_barn"); }
        // othersAlive includes the local player, so a count of 1 means they are the only living
        // non-wolf.
        if (!local.IsDead && othersAlive == 1) Achievements.Unlock("last_villager");
        // Needs exactly two shots, both killing wolves while under Paranoia, in a game that
        // started with two wolves.
        if (_role == PlayerController.PlayerRole.Hunter && _wolvesAtStart == 2
            && Registry.GameValue("game.lycans_shot") >= 2 && Registry.GameValue("game.shots") == 2
            && Registry.GameValue("game.paranoia_kills") >= 2)
            Achievements.Unlock("s_paranoid_sniper");
        if (_role == PlayerController.PlayerRole.Hunter && Registry.GameValue("game.shots") == 0)
            Achievements.Unlock("s_pacifist");
    }

    // ------------------------------------------------------------- polling

    private void Update()
    {
        // Registry.Tick runs every frame, in or out of a game.
        Registry.Tick(false);
        if (!InGame) { _hasPos = false; return; }

        // Une partie dont le runner a disparu sans fin annoncée se quitte.
        GameManager gm = GameManager.Instance;
        // A missing or stopped runner aborts the game record.
        if (gm == null || gm.Runner == null || !gm.Runner.IsRunning) { Registry.AbortGame(); return; }
        PlayerController local = Local;
        if (!Spawned(local)) return;

        GameState.EGameState state = GameManager.State.Current;

        // Talking counts during Play and Meeting and is flushed in whole seconds: 5.3 s adds 5 and
        // keeps 0.3.
        if (_talking && (state == GameState.EGameState.Play || state == GameState.EGameState.Meeting))
        {
            _talkAcc += Time.unscaledDeltaTime;
            if (_talkAcc >= 5f)
            {
                Achievements.Increment("talk_seconds", (long)_talkAcc);
                Achievements.Increment("game.talk", (long)_talkAcc);
                _talkAcc -= (long)_talkAcc;
            }
        }

        // Leaving Play drops the last position, so the jump to the next position after re-entry is
        // not counted as movement.
        if (state != GameState.EGameState.Play) { _hasPos = false; return; }

        _playAcc += Time.unscaledDeltaTime;
        // Playtime is flushed every 10 s or more, keeping the fraction.
        if (_playAcc >= 10f)
        {
            Achievements.Increment("playtime", (long)_playAcc);
            _playAcc -= (long)_playAcc;
        }

        if (!local.IsDead)
        {
            Vector3 pos = local.transform.position;
            if (_hasPos)
            {
                Vector3 d = pos - _lastPos;
                // Only horizontal movement counts.
                d.y = 0f;
                float step = d.magnitude;
                // Garde anti-téléportation.
                if (step < 5f) _distanceAcc += step;
                // A total of 10.7 m adds 10 and keeps 0.7.
                if (_distanceAcc >= 10f)
                {
                    Achievements.Increment("distance_m", (long)_distanceAcc);
                    Achievements.Increment("game.distance", (long)_distanceAcc);
                    _distanceAcc -= (long)_distanceAcc;
                }
            }
            _lastPos = pos;
            _hasPos = true;
        }

        // Sondes lentes : météo, dont celle d'Halloween.
        if (Time.unscaledTime >= _nextSlow)
        {
            // Runs every 2 s; the Halloween table is consulted only when the regular weather table
            // has no entry.
            _nextSlow = Time.unscaledTime + 2f;
            if (Defs.WeatherNames.TryGetValue(WeatherHooks.Current, out string w))
                Achievements.AddToSet("weather_seen", w);
            else if (Defs.HalloweenWeathers.TryGetValue(WeatherHooks.Current, out string h))
                Achievements.AddToSet("halloween_weather_seen", h);
        }

        // Combinaisons bonnes / mauvaises / neutres de potions.
        if (Time.unscaledTime >= _nextPotions)
        {
            // Potion effects are checked every half second.
            _nextPotions = Time.unscaledTime + 0.5f;
            Safe(() => CheckPotions(local));
        }
    }

    /// <summary>
    /// Counts the local player's live effects by kind from Defs.EffectKind, counting each instance
    /// once as drunk; two positive and one negative effect unlock Defs.ComboId(2, 1, 0).
    /// </summary>
    private void CheckPotions(PlayerController local)
    {
        int help = 0, curse = 0, neutral = 0;
        foreach (Effect e in Object.FindObjectsOfType<Effect>())
        {
            if (!Spawned(e) || e.EffectPlayer != local.Ref || e.IsDespawning()) continue;
            string key = Defs.EffectKey(e.GetType().Name);
            // Effects with the key Maladie are left out of both the combo and the drunk counts.
            if (key == "Maladie") continue;
            int kind = Defs.EffectKind(key);
            if (kind > 0) help++; else if (kind < 0) curse++; else neutral++;

            // Chaque instance n'est comptée qu'une fois, au premier tour où elle est vue.
            if (!_seenEffects.Add(e.GetInstanceID())) continue;
            Achievements.Increment("potions_drunk");
            Achievements.Increment("game.potions");
            Achievements.Increment(kind > 0 ? "effects_positive" : kind < 0 ? "effects_negative" : "effects_neutral");
            Achievements.AddToSet("potions_tasted", Defs.EffectName(key));
        }
        int drunk = help + curse + neutral;
        // Combo achievements exist only for one to five simultaneous effects; max_effects is still
        // updated when the count is zero.
        if (drunk >= 1 && drunk <= 5) Achievements.Unlock(Defs.ComboId(help, curse, neutral));
        Achievements.SetMax("max_effects", drunk);
        Achievements.SetMax("game.max_effects", drunk);
    }

    /// <summary>
    /// Matches the local effect key exactly, with the same filters as ActiveEffects.
    /// </summary>
    private static bool HasEffect(PlayerController p, string key)
    {
        foreach (Effect e in Object.FindObjectsOfType<Effect>())
            if (Spawned(e) && e.EffectPlayer == p.Ref && !e.IsDespawning()
                && Defs.EffectKey(e.GetType().Name) == key) return true;
        return false;
    }
}
