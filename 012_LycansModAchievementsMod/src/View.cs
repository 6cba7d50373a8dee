/*
 * Builds and refreshes the achievements book. Create assembles a hidden overlay once: a sidebar
 * with tabs, a player list and buttons, plus a scrolling page. Show opens it on the local profile.
 * Refresh rebuilds every changing part from Shown, Registry and ProfileShare whenever the tab, the
 * shown profile or the reset state changes. Depending on _domain, the page holds cards grouped by
 * category, cards grouped by mod, or stat rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LycansMods.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LycansMod.AchievementsMod
{
    /// <summary>
    /// Le grimoire des succès : un livre ouvert sur le profil montré (Shown), un onglet par
    /// domaine (succès, défis, mods, statistiques) et, à gauche, les profils partagés des autres
    /// joueurs. La page est reconstruite à l'ouverture, au changement d'onglet ou de profil.
    /// </summary>
    internal sealed class View
    {
        /// <summary>
        /// Each index here is cast to Domain and also used to tint _tabs, so this order must follow
        /// Domain's values.
        /// </summary>
        private static readonly string[] TabNames = { "Succès", "Défis", "Mods", "Statistiques" };

        private GameObject _root;
        private RectTransform _content;
        private RectTransform _players;
        private TextMeshProUGUI _owner;
        private TextMeshProUGUI _summary;
        private readonly List<Image> _tabs = new List<Image>();
        private Button _reset;
        private Domain _domain = Domain.Achievements;
        /// <summary>
        /// Set by the first reset click, and cleared on every Show and after the reset runs.
        /// </summary>
        private bool _confirmReset;

        public bool IsOpen => _root != null && _root.activeSelf;

        public static View Create()
        {
            var v = new View();
            v._root = BookUi.Overlay("LycansAchievementsView", 5100).gameObject;
            var root = (RectTransform)v._root.transform;
            Ui.Fill(Ui.Panel(root, "Night", Pal.Night, true).rectTransform);
            RectTransform book = Ui.Center(Ui.Panel(root, "Book", Pal.Book, true).rectTransform, 1400f, 820f, 0f, 0f);

            // Colonne de gauche : titre, profil montré, onglets, joueurs, remise à zéro.
            RectTransform side = Ui.Place(Ui.Panel(book, "Sidebar", Pal.Sidebar).rectTransform,
                Vector2.zero, new Vector2(0f, 1f), new Vector2(12f, 12f), new Vector2(332f, -12f));
            Ui.Vertical(side.gameObject, 8f, new RectOffset(16, 16, 20, 16));
            Ui.Layout(Ui.Text(side, "GRIMOIRE DES HAUTS FAITS", 20f, Pal.GoldLight, FontStyles.Bold), 30f);
            v._owner = Ui.Text(side, "", 14f, Pal.Text);
            Ui.Layout(v._owner, 22f);
            v._summary = Ui.Text(side, "", 13f, Pal.TextMuted);
            Ui.Layout(v._summary, 40f);
            for (int i = 0; i < TabNames.Length; i++)
            {
                var domain = (Domain)i;
                // domain is declared inside the loop, so each lambda captures its own copy.
                // Capturing i instead would leave every tab holding the value i has after the
                // loop.
                Button tab = Ui.Layout(Ui.Button(side, TabNames[i], Pal.Tab, Pal.Text, 16f, () => { v._domain = domain; v.Refresh(); }), 40f);
                // The button's target graphic is kept so that Refresh can tint the tab matching
                // _domain.
                v._tabs.Add((Image)tab.targetGraphic);
            }
            Ui.Layout(Ui.Text(side, "PROFILS DE LA PARTIE", 12f, Pal.Gold), 24f);
            v._players = Ui.Rect(side, "Players");
            Ui.Vertical(v._players.gameObject, 6f);
            v._reset = Ui.Layout(Ui.Button(side, "Réinitialiser le profil", Pal.ButtonRed, Pal.Text, 14f, v.ResetClicked), 34f);
            Ui.Layout(Ui.Button(side, "Fermer", Pal.Button, Pal.Text, 14f, () => Plugin.Toggle(false)), 34f);

            RectTransform page = Ui.Place(Ui.Panel(book, "Page", Pal.Page).rectTransform,
                Vector2.zero, Vector2.one, new Vector2(344f, 12f), new Vector2(-12f, -12f));
            v._content = Ui.Scroll(page, 8f);
            v._root.SetActive(false);
            return v;
        }

        public void Show(bool open)
        {
            _root.SetActive(open);
            if (!open) return;
            // On rouvre toujours sur son propre profil.
            Shown.Mine();
            // A pending confirmation is dropped, so reopening the book never lets a single click
            // reset the profile.
            _confirmReset = false;
            Refresh();
        }

        private void ResetClicked()
        {
            // Deux clics : le premier demande confirmation.
            if (!_confirmReset) { _confirmReset = true; Refresh(); return; }
            _confirmReset = false;
            // Reached only on the second click in a row. Refresh then shows the profile after the
            // reset and the button's normal label.
            Registry.Reset();
            Refresh();
        }

        private void Refresh()
        {
            Shown.Totals(out int done, out int total);
            _owner.text = Shown.IsRemote ? "Profil de " + Shown.Owner : "Votre profil";
            _summary.text = "Renommée " + Shown.Renown + "  ·  " + done + " / " + total;
            for (int i = 0; i < _tabs.Count; i++) _tabs[i].color = i == (int)_domain ? Pal.TabActive : Pal.Tab;
            // Another player's profile cannot be reset here, so the button is hidden while a
            // remote profile is shown.
            _reset.gameObject.SetActive(!Shown.IsRemote);
            _reset.GetComponentInChildren<TextMeshProUGUI>(true).text = _confirmReset ? "Confirmer la remise à zéro" : "Réinitialiser le profil";

            Ui.Clear(_players);
            Ui.Layout(Ui.Button(_players, "Mon profil", Shown.IsRemote ? Pal.Button : Pal.TabActive, Pal.Text, 14f, () => { Shown.Mine(); Refresh(); }), 30f);
            foreach (var p in ProfileShare.Available())
            {
                int index = p.Key;
                string name = p.Value;
                // Profiles for which Compatible is false are still listed with a suffix, but their
                // button is disabled. The highlight compares names, and a click refreshes only
                // when ProfileShare.Show returns true.
                bool same = ProfileShare.Compatible(index);
                Button b = Ui.Layout(Ui.Button(_players, same ? name : name + " (autres succès)",
                    Shown.Owner == name ? Pal.TabActive : Pal.Button, Pal.Text, 14f, () => { if (ProfileShare.Show(index, name)) Refresh(); }), 30f);
                b.interactable = same;
            }

            Ui.Clear(_content);
            if (_domain == Domain.Stats) { Stats(); return; }
            if (_domain == Domain.Mods)
            {
                // Only installed mods appear. Each gets a header with its icon (or *) and its
                // version if that is not empty, and a mod with no visible definition gets no
                // header at all.
                foreach (ModInfo m in Registry.Mods.Where(x => x.Installed))
                {
                    List<Def> defs = Registry.Defs.Where(d => d.Mod == m.Id && Registry.IsVisible(d)).ToList();
                    if (defs.Count == 0) continue;
                    Header(Glyph(m.Icon, "*") + "  " + m.Name + (m.Version.Length > 0 ? "  ·  " + m.Version : ""));
                    foreach (Def d in defs) Card(d);
                }
                return;
            }
            // Succès et défis, rangés par catégorie dans l'ordre du catalogue.
            foreach (var group in Registry.Defs.Where(d => d.Domain == _domain && Registry.IsVisible(d)).GroupBy(d => d.Category))
            {
                // GroupBy yields categories in the order each first appears in Registry.Defs and
                // keeps catalogue order inside each group, so the cards follow the catalogue.
                Header(group.Key);
                foreach (Def d in group) Card(d);
            }
        }

        private void Header(string text)
        {
            Ui.Layout(Ui.Text(_content, text.ToUpperInvariant(), 14f, Pal.InkRed, FontStyles.Bold), 28f);
        }

        private void Card(Def d)
        {
            bool unlocked = Shown.IsUnlocked(d);
            // A hidden definition stays secret until it is unlocked. Its name, icon and
            // description are masked, and its hint, or ???, is shown instead.
            bool secret = d.Hidden && !unlocked;
            Image card = Ui.Panel(_content, "Card " + d.Id, secret ? Pal.CardSecret : unlocked ? Pal.Card : Pal.CardLocked);
            Ui.Layout(card, 70f);
            Image medal = Ui.Panel(card.transform, "Medal", secret ? Pal.MedalSecret : unlocked ? Pal.MedalGold : Pal.MedalLocked);
            Ui.Place(medal.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(10f, -25f), new Vector2(60f, 25f));
            Ui.Fill(Ui.Text(medal.transform, secret ? "?" : Glyph(d.Icon, "*"), 22f, Pal.Ink, FontStyles.Bold, TextAlignmentOptions.Center).rectTransform);

            // A challenge gets a Roman-numeral suffix for its level once that level is above 0.
            string name = secret ? "Succès secret" : d.Name + (d.IsChallenge && Shown.Level(d) > 0 ? " " + Ui.Roman(Shown.Level(d)) : "");
            Ui.Place(Ui.Text(card.transform, name, 16f, Pal.Ink, FontStyles.Bold).rectTransform,
                new Vector2(0f, 1f), Vector2.one, new Vector2(74f, -30f), new Vector2(-200f, -8f));
            Ui.Place(Ui.Text(card.transform, secret ? d.Hint ?? "???" : d.Description, 12f, Pal.InkSoft).rectTransform,
                new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(74f, 6f), new Vector2(-200f, -32f));

            // The numeric value of Rarity indexes both Rarities arrays, so those arrays must list
            // rarities in enum order.
            string right = "<color=#" + ColorUtility.ToHtmlStringRGB(Rarities.Colors[(int)d.Rarity]) + ">"
                + Rarities.Labels[(int)d.Rarity].ToUpperInvariant() + "</color>  +" + d.Points;
            // For a challenge the goal is the tier at the current level, clamped to the last tier.
            // With Tiers {10, 50, 100}, level 1 shows 50, and level 3 or more shows 100. Other
            // achievements use GoalValue.
            long goal = d.IsChallenge ? d.Tiers[Math.Min(Shown.Level(d), d.Tiers.Length - 1)] : d.GoalValue;
            // Progress text appears only on an unfinished card whose goal is above 1, with
            // progress capped at the goal. Otherwise an unlocked non-challenge shows its unlock
            // date, read round-trip and converted to local time. Nothing is added when that date
            // is missing or does not parse.
            if (!Shown.IsComplete(d) && goal > 1)
                right += "\n" + Amount(d, Math.Min(Shown.ProgressOf(d), goal)) + " / " + Amount(d, goal);
            else if (!d.IsChallenge && unlocked && Shown.Profile.Unlocked.TryGetValue(d.Id, out string date)
                && DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime at))
                right += "\n" + at.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            Ui.Place(Ui.Text(card.transform, right, 12f, Pal.InkMuted, FontStyles.Normal, TextAlignmentOptions.TopRight).rectTransform,
                new Vector2(1f, 0f), Vector2.one, new Vector2(-190f, 6f), new Vector2(-12f, -8f));
        }

        private void Stats()
        {
            // One delegate over Profile.Get is passed to Compute functions and also reads bar and
            // plain values.
            Func<string, long> get = Shown.Profile.Get;
            foreach (var group in Registry.Stats.GroupBy(s => s.Group))
            {
                Header(group.Key);
                foreach (StatDef s in group)
                {
                    string value;
                    // The first source that is set wins: Text, then Compute, then bars, then a
                    // set. If none is set, the counter under Key is read and passed through
                    // Format.
                    if (s.Text != null) value = s.Text();
                    else if (s.Compute != null) value = Format(s.Format, s.Compute(get));
                    else if (s.IsBars) value = string.Join("  ·  ", s.Bars.Select(b => b[0] + " " + get(b[1])));
                    else if (s.IsSet)
                    {
                        List<string> set = Shown.Profile.SetOf(s.SetKey);
                        // The total comes from All, or else from AllFn, and is appended only when
                        // it is non-empty. Three members out of eight read "3 / 8" followed by the
                        // three names in parentheses.
                        string[] all = s.All ?? s.AllFn?.Invoke();
                        value = set.Count + (all != null && all.Length > 0 ? " / " + all.Length : "")
                            + (set.Count > 0 ? "  (" + string.Join(", ", set) + ")" : "");
                    }
                    else value = Format(s.Format, get(s.Key));
                    Image row = Ui.Panel(_content, "Stat", Pal.Box);
                    Ui.Layout(row, 30f);
                    Ui.Fill(Ui.Text(row.transform, s.Label, 14f, Pal.Ink, FontStyles.Normal, TextAlignmentOptions.MidlineLeft).rectTransform, 12f, 400f);
                    Ui.Fill(Ui.Text(row.transform, value, 14f, Pal.InkSoft, FontStyles.Bold, TextAlignmentOptions.MidlineRight).rectTransform, 300f, 12f);
                }
            }
        }

        /// <summary>
        /// Percent 0.456 gives 46 %, and ratio 1.5 gives 1,50. Distance 2500 gives 2,5 km, but
        /// 999.9 gives 999 m. Duration 3725 gives 1 h 02 min, and 125 gives 2 min 05 s. Any other
        /// format, null included, is rounded to a whole number, with halves going to the even
        /// neighbour, so 2.5 gives 2.
        /// </summary>
        private static string Format(string format, double v)
        {
            switch (format)
            {
                case "percent": return Mathf.RoundToInt((float)(v * 100.0)) + " %";
                case "ratio": return v.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
                case "distance": return v >= 1000 ? (v / 1000).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',') + " km" : (long)v + " m";
                case "duration":
                    long s = (long)v;
                    return s >= 3600 ? s / 3600 + " h " + (s % 3600 / 60).ToString("00") + " min"
                        : s >= 60 ? s / 60 + " min " + (s % 60).ToString("00") + " s" : s + " s";
                default: return ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Une quantité d'un succès dans son unité : 2500 m sur un diviseur de 1000 donnent
        /// « 2,5 km ».
        /// </summary>
        public static string Amount(Def d, long value)
        {
            // Without a divisor above 1, the raw value is shown. With one, at most one decimal is
            // kept and a trailing zero is dropped: 3000 on 1000 gives 3, and 2540 gives 2,5. The
            // unit is appended with no space added.
            if (d.Divisor <= 1) return value.ToString(CultureInfo.InvariantCulture) + d.Unit;
            double x = (double)value / d.Divisor;
            return x.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',') + d.Unit;
        }

        /// <summary>Le glyphe d'un succès, ou le remplaçant quand il n'en a pas.</summary>
        public static string Glyph(string icon, string fallback) => string.IsNullOrWhiteSpace(icon) ? fallback : icon;
    }
}
