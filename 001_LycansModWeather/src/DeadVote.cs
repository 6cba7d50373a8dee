/*
 * Lets dead players vote, from a section of the afterlife menu, for the weather that comes next. A
 * button click sends a vote request carrying a weather id. On the server, ServerVote checks the
 * request and stores id+1 in the voter's slot of the networked WeatherVoteState, where 0 means no
 * vote. It then tallies every slot with Count and passes the leader to WeatherHooks.ForceNext. On
 * each client, Refresh reads the same slots to show counts and mark the local choice, and rebuilds
 * the buttons only when the list from Options changes. Install must run first: it registers the
 * state, the vote action, the resets and the menu section.
 */
using Fusion;
using LycansMods.Shared;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LycansMod.Weather
{
    // Les morts votent depuis l'au-delà pour la prochaine météo (ids de base
    // et météos ajoutées par d'autres mods) : un vote ne change pas la météo
    // en cours, il pousse la prochaine.
    internal static class DeadVote
    {
        /// <summary>
        /// The same name is used by the request sent from Rebuild and by the handler registered in
        /// Install, so both sides must agree on it.
        /// </summary>
        const string VoteAction = "weather.deadvote";
        /// <summary>
        /// Options adds ids 0 up to this count unconditionally, before any ids taken from the
        /// registry.
        /// </summary>
        const int BaseWeathers = 6;
        const int StatePriority = 186;
        /// <summary>
        /// Maps each offered weather id to its button. Rebuild refills it and Refresh walks it.
        /// </summary>
        static readonly Dictionary<int, Button> Buttons = new();
        /// <summary>
        /// Set by the section callback in Install. While it is null, Refresh does nothing.
        /// </summary>
        static Transform _box;
        /// <summary>
        /// Comma-joined ids from the last rebuild, for example "0,1,2,3,4,5,9". A different string
        /// means the offered list changed.
        /// </summary>
        static string _key;

        /// <summary>
        /// Looked up on every access and null when there is no carrier or component, so each caller
        /// checks it.
        /// </summary>
        static WeatherVoteState State => ModNetworkHub.Carrier?.GetComponent<WeatherVoteState>();

        public static void Install(string owner)
        {
            ModNetworkHub.Register<WeatherVoteState>();
            // The int argument is the weather id. The position argument is ignored.
            ActionRequests.Register(VoteAction, (PlayerController actor, int weather, Vector3 _) => ServerVote(actor, weather));
            // Chaque nouveau round repart d'un vote libre.
            foreach (var state in new[] { GameState.EGameState.End, GameState.EGameState.Pregame })
                GameStateRules.AfterEnter(state, StatePriority, owner, ctx =>
                {
                    var shared = State;
                    // Only the server writes the shared slots. Clients leave them alone.
                    if (!ctx.IsServer || shared == null) return;
                    // Writing 0 empties each of the 32 slots, because a stored vote is always
                    // id+1.
                    for (var i = 0; i < WeatherVoteState.MaxPlayers; i++) shared.SetVote(i, 0);
                });
            AfterlifeHooks.AddSection("weather",
                "PROCHAINE MÉTÉO · VOTE GRATUIT", "NEXT WEATHER · FREE VOTE",
                box => _box = box, Refresh, 10);
        }

        static List<int> Options()
        {
            var ids = new List<int>();
            for (var i = 0; i < BaseWeathers; i++) ids.Add(i);
            // Entries that are not Hashtables, or whose "id" is not an int, are skipped.
            foreach (var entry in WeatherHooks.Registry())
            {
                if (entry is not System.Collections.Hashtable row) continue;
                if (row["id"] is not int id) continue;
                // Une météo ajoutée dont le poids est nul n'est pas proposée au vote.
                if (row["weight"] is System.Func<int> weight && weight() > 0) ids.Add(id);
            }
            // Base ids come first, then registry order. This order fixes the button layout and the
            // _key string.
            return ids;
        }

        static string Label(int id)
        {
            // The built-in types use fixed name pairs. Any other id is looked up in the registry.
            if (id == (int)WeatherType.Clear) return Translations.Text("Clair", "Clear");
            if (id == (int)WeatherType.Cloudy) return Translations.Text("Nuageux", "Cloudy");
            if (id == (int)WeatherType.Rain) return Translations.Text("Pluie", "Rain");
            if (id == (int)WeatherType.Storm) return Translations.Text("Orage", "Storm");
            if (id == (int)WeatherType.Fog) return Translations.Text("Brouillard", "Fog");
            if (id == (int)WeatherType.Snow) return Translations.Text("Neige", "Snow");
            foreach (var entry in WeatherHooks.Registry())
            {
                if (entry is not System.Collections.Hashtable row) continue;
                if (row["id"] is not int rowId || rowId != id) continue;
                var french = row["label"] as string;
                // In French, the row's "label" is used as is. Otherwise "name" loses "Halloween"
                // and gets spaced, so "HalloweenRedSky" becomes "RedSky" and then "Red Sky".
                return Translations.IsFrench() ? french : Spaced((row["name"] as string ?? "").Replace("Halloween", ""));
            }
            // Returned when the id matches no built-in type and no registry row.
            return "?";
        }

        static string Spaced(string name)
        {
            var builder = new System.Text.StringBuilder();
            foreach (var c in name)
            {
                // Adds a space before every uppercase letter except the first, so "ABC" becomes "A
                // B C".
                if (char.IsUpper(c) && builder.Length > 0) builder.Append(' ');
                builder.Append(c);
            }
            return builder.ToString();
        }

        static void ServerVote(PlayerController actor, int weather)
        {
            var shared = State;
            // Only the state authority records votes, and only for a known actor.
            if (shared == null || !shared.Object.HasStateAuthority || actor == null) return;
            // The voter must be dead, and the local game state must be Play.
            if (!actor.IsDead || GameManager.LocalGameState != GameState.EGameState.Play) return;
            // A negative current weather means the weather is switched off, so votes are ignored.
            if (WeatherHooks.Current < 0) return; // Météo coupée.
            // Rejects ids that are not offered, such as added weathers with zero weight.
            if (!Options().Contains(weather)) return; // les ids normaux passent aussi ici.
            // A slot still at 0 means this is the player's first vote this round, so changing a
            // vote does not count toward the achievement again.
            if (shared.Vote(actor.Index) == 0) Achievements.ReportTo(actor, "inc", "afterlife_votes", 1);
            // The +1 offset keeps 0 free to mean no vote.
            shared.SetVote(actor.Index, weather + 1);
            // Une voix par fantôme : la météo la plus demandée l'emporte.
            var counts = Count(shared);
            // The winner starts as the weather just voted and changes only on a strictly higher
            // count. Example: Rain has 2 votes and this vote gives Fog 2, so Fog wins the tie.
            var winner = weather;
            foreach (var entry in counts)
                if (entry.Value > counts[winner]) winner = entry.Key;
            // Only the next weather is pushed. The current weather stays as it is.
            WeatherHooks.ForceNext(winner);
        }

        static Dictionary<int, int> Count(WeatherVoteState shared)
        {
            var counts = new Dictionary<int, int>();
            for (var i = 0; i < WeatherVoteState.MaxPlayers; i++)
            {
                // Removes the +1 offset. Empty slots become -1 and are skipped.
                var chosen = shared.Vote(i) - 1;
                if (chosen < 0) continue;
                // Only ids with at least one vote get an entry, which is why Refresh shows no
                // count for the others.
                counts[chosen] = counts.TryGetValue(chosen, out var n) ? n + 1 : 1;
            }
            return counts;
        }

        static void Refresh()
        {
            var shared = State;
            var local = PlayerController.Local;
            // Does nothing until the section box, the shared state and the local player all exist.
            if (_box == null || shared == null || local == null) return;
            // Météos ajoutées ou retirées pendant la partie : on refait les lignes.
            var options = Options();
            var key = string.Join(",", options);
            // Rows are rebuilt only when the offered list changes, not on every refresh.
            if (key != _key) { _key = key; Rebuild(options); }
            var counts = Count(shared);
            // Mirrors the server's Play and weather-on checks. Whether the player is dead is
            // checked only by the server.
            var allowed = GameManager.LocalGameState == GameState.EGameState.Play && WeatherHooks.Current >= 0;
            foreach (var entry in Buttons)
            {
                entry.Value.interactable = allowed;
                var text = entry.Value.GetComponentInChildren<TextMeshProUGUI>();
                // Shows, for example, "Rain · 2", and no suffix for a weather with no votes.
                text.text = Label(entry.Key) + (counts.TryGetValue(entry.Key, out var count) ? " · " + count : "");
                // The local player's slot holds id+1, so a match marks their current choice in
                // bold and underline.
                text.fontStyle = shared.Vote(local.Index) == entry.Key + 1 ? TMPro.FontStyles.Bold | TMPro.FontStyles.Underline : TMPro.FontStyles.Normal;
            }
        }

        static void Rebuild(List<int> options)
        {
            Buttons.Clear();
            // Removes every old row. Iterating from the last child keeps indices valid.
            for (var i = _box.childCount - 1; i >= 0; i--) Object.Destroy(_box.GetChild(i).gameObject);
            Transform row = null;
            for (var i = 0; i < options.Count; i++)
            {
                // Starts a new row every three buttons, so seven options give rows of 3, 3 and 1.
                if (i % 3 == 0)
                {
                    var rowObject = BookUi.Rect(_box, "Row").gameObject;
                    BookUi.Horizontal(rowObject).childForceExpandWidth = true;
                    rowObject.AddComponent<LayoutElement>().preferredHeight = 38f;
                    row = rowObject.transform;
                }
                // A per-iteration copy, so each button's callback sends its own id.
                var id = options[i];
                // The click carries the local player. ServerVote decides whether the vote counts.
                var button = BookUi.Button(row, Label(id), BookUi.Row, BookUi.Ink, 15f, () => ActionRequests.Request(VoteAction, PlayerController.Local, id));
                BookUi.Size(button, 38f, flex: 1f);
                Buttons[id] = button;
            }
        }
    }
}
