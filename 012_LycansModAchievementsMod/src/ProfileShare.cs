/*
 * Publishes the local profile to the other players as a fixed block of 32-bit words in the
 * networked ProfileState, and decodes other players' blocks for display. Layout fixes the order of
 * achievements and counter keys and hashes that order into a fingerprint stored in word 0. A block
 * is decoded only when its fingerprint matches the local one. Each client sends its changed words
 * through an action request in 16-bit halves. The state authority writes them into the sender's
 * slot and clears the slots of players who have left. Re-encoding happens every 20 seconds, or at
 * once after a registry change, and sending is spread over several frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.AchievementsMod
{
    internal sealed class ProfileShare : MonoBehaviour
    {
        private const string WordAction = "ach.profileword";
        // Mots d'en-tête : empreinte de mise en page, nombre de succès, nombre de compteurs.
        private const int Header = 4;

        /// <summary>Statistiques (hors catalogue) incluses dans le partage quand elles sont connues.</summary>
        private static readonly string[] ExtraKeys =
        {
            "deaths", "games_played", "games_won", "games_lost", "kills_total", "playtime", "shots_fired", "shots_hit",
        };

        private static List<Def> _defs;
        private static List<string> _keys;
        private static int _layout;
        private static ProfileShare _instance;
        /// <summary>
        /// Holds what this client believes it has published, word by word; an update sends only the
        /// words that differ from it.
        /// </summary>
        private int[] _sent;
        private int _cursor;
        private float _nextCheck;
        private float _nextClean;
        private int[] _pending;

        /// <summary>
        /// This is looked up on every access and stays null until the shared network carrier
        /// exists.
        /// </summary>
        private static ProfileState State => ModNetworkHub.Carrier?.GetComponent<ProfileState>();

        public static void Install(GameObject host)
        {
            _instance = host.AddComponent<ProfileShare>();
            ModNetworkHub.Register<ProfileState>();
            // Every client registers this handler, but only the state authority writes. The value
            // is rebuilt from two unsigned halves, e.g. -1 arrives as (65535, 65535) and gives
            // 0xFFFF | 0xFFFF << 16 = -1.
            ActionRequests.Register(WordAction, (p, index, v) =>
            {
                var s = State;
                if (s == null || s.Object == null || !s.Object.HasStateAuthority || p == null || index < 0 || index >= ProfileState.Per) return;
                s.Set(p.Index, index, Mathf.RoundToInt(v.x) | (Mathf.RoundToInt(v.y) << 16));
            });
            // Resetting _nextCheck makes the next Update re-encode at once instead of waiting up
            // to 20 seconds.
            Registry.Changed += () => { if (_instance != null) _instance._nextCheck = 0; };
        }

        private static void Layout()
        {
            // The layout stays cached until the number of registered defs changes.
            if (_defs != null && _defs.Count == Registry.Defs.Count) return;
            _defs = Registry.Defs.ToList();
            // Ordinal sorting gives the same key order on every client that holds the same keys,
            // and the set merges duplicates.
            var all = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var s in Registry.Stats)
            {
                if (s.Key != null) all.Add(s.Key);
                if (s.Bars != null) foreach (var b in s.Bars) all.Add(b[1]);
            }
            foreach (var d in _defs) if (d.Counter != null) all.Add(d.Counter);
            foreach (var k in ExtraKeys) all.Add(k);
            // The counter room is 192 words minus the 4 header words minus one word per ten defs,
            // rounded up. For example, 45 defs take 5 words, leaving 183 counter slots; keys past
            // that point in sort order are not shared.
            var room = ProfileState.Per - Header - (_defs.Count + 9) / 10;
            _keys = all.Take(Math.Max(0, room)).ToList();
            if (all.Count > _keys.Count) Log.Warning($"[Achievements] Profil partagé : {all.Count - _keys.Count} compteur(s) non partagé(s) (place réseau).");
            // The hash folds each character of the def ids, in registration order, and then of the
            // kept keys. A result of 0 is mapped to 1 because a word 0 equal to zero marks an
            // empty slot.
            unchecked
            {
                uint h = 2166136261;
                foreach (var s in _defs.Select(d => d.Id).Concat(_keys))
                    for (int i = 0; i < s.Length; i++) h = (h ^ s[i]) * 16777619;
                _layout = h == 0 ? 1 : (int)h;
            }
        }

        private static int[] Encode(Profile p)
        {
            Layout();
            var words = new int[ProfileState.Per];
            words[0] = _layout;
            words[2] = _defs.Count;
            words[3] = _keys.Count;
            for (int i = 0; i < _defs.Count; i++)
            {
                var d = _defs[i];
                // Tier levels are clamped to 7 to fit in 3 bits, and plain achievements are 0 or
                // 1. Def i goes into word 4 + i/10 at bit 3·(i%10); for example, i = 23 lands in
                // word 6 at bits 9–11.
                int level = d.IsChallenge ? Math.Min(7, p.TierLevel.TryGetValue(d.Id, out var l) ? l : 0)
                    : (p.Unlocked.ContainsKey(d.Id) ? 1 : 0);
                words[Header + i / 10] |= level << (3 * (i % 10));
            }
            int kw = Header + (_defs.Count + 9) / 10;
            // Counters are clamped to the int range, so 3,000,000,000 is sent as 2147483647.
            for (int i = 0; i < _keys.Count && kw + i < words.Length; i++)
                words[kw + i] = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, p.Get(_keys[i])));
            return words;
        }

        private static Profile Decode(Func<int, int> word)
        {
            Layout();
            var p = new Profile();
            for (int i = 0; i < _defs.Count; i++)
            {
                // Decoding only restores levels, unlocks (with an empty date) and the kept
                // counters; tier dates, sets and progress stay empty.
                int level = (word(Header + i / 10) >> (3 * (i % 10))) & 7;
                if (level == 0) continue;
                var d = _defs[i];
                if (d.IsChallenge) p.TierLevel[d.Id] = level; else p.Unlocked[d.Id] = "";
            }
            int kw = Header + (_defs.Count + 9) / 10;
            for (int i = 0; i < _keys.Count; i++) p.Counters[_keys[i]] = word(kw + i);
            return p;
        }

        private void Update()
        {
            var state = State;
            // Losing the state clears _sent, so the next pass resends every word.
            if (state == null || state.Object == null || !state.Object.IsValid) { _sent = null; return; }

            // Every 3 seconds the authority zeroes word 0 of any slot without a player, which
            // removes that slot from Available and makes Compatible return false for it.
            if (state.Object.HasStateAuthority && Time.time >= _nextClean)
            {
                _nextClean = Time.time + 3f;
                for (int i = 0; i < ProfileState.MaxPlayers; i++)
                    if (state.Get(i, 0) != 0 && PlayerLookup.ByIndex(i) == null) state.Set(i, 0, 0);
            }

            var local = PlayerController.Local;
            if (local == null || local.Object == null || !local.Object.IsValid) return;

            // Le mien peut avoir changé (ou la mise en page) : un repassage, guidé pour les autres.
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + 20f;
                int[] words = Encode(Registry.Profile);
                // A full resend is forced when nothing has been sent yet, or when the published
                // fingerprint differs from the current one. In that case _sent is set to the
                // complement of every word, so all words differ.
                if (_sent == null || state.Get(local.Index, 0) != _layout)
                {
                    _sent = words.Select(w => ~w).ToArray();
                    _cursor = 0;
                }
                _pending = words;
            }
            if (_pending == null) return;

            int budget = 12; // mots envoyés par image : le passage complet tient en ~⅓ s
            while (_cursor < _pending.Length && budget > 0)
            {
                // The offset visits words 1 to 191 and then word 0, so a full pass publishes the
                // fingerprint last. At 12 words per frame, a full pass of 192 words takes 16
                // frames.
                int i = (_cursor + 1) % _pending.Length; // le mot 0 en dernier
                if (_sent[i] != _pending[i])
                {
                    SendWord(local, i, _pending[i]);
                    _sent[i] = _pending[i];
                    budget--;
                }
                _cursor++;
            }
            // Only a completed pass drops _pending; until then the cursor resumes where the last
            // frame stopped.
            if (_cursor >= _pending.Length) { _pending = null; _cursor = 0; }
        }

        private static void SendWord(PlayerController local, int index, int value)
            => ActionRequests.Request(WordAction, local, index, new Vector3(value & 0xFFFF, (value >> 16) & 0xFFFF, 0));

        /// <summary>
        /// Lists the other players whose slot has a non-zero word 0, even when their fingerprint
        /// does not match; Show checks compatibility separately.
        /// </summary>
        public static List<KeyValuePair<int, string>> Available()
        {
            var list = new List<KeyValuePair<int, string>>();
            var state = State;
            if (state == null || state.Object == null || !state.Object.IsValid) return list;
            Layout();
            var local = PlayerController.Local;
            for (int i = 0; i < ProfileState.MaxPlayers; i++)
            {
                var p = PlayerLookup.ByIndex(i);
                if (p == null || p == local) continue;
                if (state.Get(i, 0) != 0) list.Add(new KeyValuePair<int, string>(i, p.PlayerData.Username.ToString()));
            }
            return list;
        }

        public static bool Compatible(int player)
        {
            var state = State;
            Layout();
            return state != null && state.Get(player, 0) == _layout;
        }

        /// <summary>
        /// The remote words are read from the live state at decode time, and the decoded profile
        /// replaces whatever Shown was displaying.
        /// </summary>
        public static bool Show(int player, string name)
        {
            var state = State;
            if (state == null || !Compatible(player)) return false;
            Shown.Remote = Decode(w => state.Get(player, w));
            Shown.Owner = name;
            return true;
        }
    }
}
