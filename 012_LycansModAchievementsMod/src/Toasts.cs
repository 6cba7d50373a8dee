/*
 * Drives an on-screen overlay canvas that announces achievement unlocks as sliding toast cards
 * and, after a hunt, shows a recap panel. Install must run first: it builds the canvas and the
 * single component instance that the static entry points route through, and while it is missing
 * those calls do nothing or only record. Unlocked and Notify only enqueue pending toasts. Update
 * moves them into live cards, animates each card's slide, fade and stacking every frame, and then
 * advances the recap. Unlocked also appends to a static list that BeginRecap clears and BuildRecap
 * reads to lay out the recap rows.
 */
using System.Collections.Generic;
using System.Linq;
using LycansMods.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LycansMod.AchievementsMod
{
    /// <summary>
    /// Overlay for the grimoire: unlocking toasts (queued, four at most
    /// stacked, rarity-coloured, with sound) and the hunt's recap of
    /// unlocked achievements.
    /// </summary>
    internal sealed class Toasts : MonoBehaviour
    {
        /// <summary>
        /// Card width in reference units; the card is pivoted at its top-right, so it extends
        /// leftward from its position.
        /// </summary>
        private const float Width = 370f;
        private const float Gap = 10f;
        /// <summary>
        /// Timings are in seconds of unscaled time, so animations run at the same pace whatever the
        /// game's time scale is. A normal card lives Life + OutTime = 3.95 s before removal.
        /// </summary>
        private const float InTime = 0.4f;
        private const float OutTime = 0.35f;
        private const float Life = 3.6f;

        private static readonly Color Gold = Pal.Hex(0xc79a50, 1f);
        private static readonly Color ParchmentLight = Pal.Hex(0xe3c99a, 1f);
        private static readonly Color TextMuted = Pal.Hex(0x93866e, 1f);
        /// <summary>
        /// The one component created by Install; static methods reach the queues through it and
        /// check it for null.
        /// </summary>
        private static Toasts _instance;

        /// <summary>
        /// Cards on screen in stacking order; a card's index decides its vertical slot in Update.
        /// </summary>
        private readonly List<Card> _live = new List<Card>();
        /// <summary>
        /// Toasts waiting for room; Update moves them into _live while fewer cards than the cap are
        /// shown.
        /// </summary>
        private readonly Queue<Pending> _queue = new Queue<Pending>();
        private RectTransform _root;

        /// <summary>The achievements unlocked since the recap began.</summary>
        private static readonly List<KeyValuePair<Def, int>> Recap =
            new List<KeyValuePair<Def, int>>();

        /// <summary>
        /// Current recap panel, or null when none is shown; BuildRecap replaces it and UpdateRecap
        /// destroys it after it fades out.
        /// </summary>
        private RectTransform _recap;
        private CanvasGroup _recapGroup;
        /// <summary>
        /// Per-row fade groups in row order; a row's index sets its staggered reveal time.
        /// </summary>
        private readonly List<CanvasGroup> _recapRows = new List<CanvasGroup>();
        /// <summary>
        /// Unscaled time the recap was built; the next field holds the time it starts sliding away.
        /// </summary>
        private float _recapBorn;
        private float _recapUntil;

        public static void Install()
        {
            // Kept across scene loads so queued toasts and an open recap survive level changes;
            // sorting order 5200 draws it above canvases with a lower order.
            GameObject go = new GameObject("LycansAchievementsToasts");
            Object.DontDestroyOnLoad(go);
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 5200;
            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            // Scales against 1920×1080 with width and height weighted equally, so the offsets used
            // below are in reference pixels.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            _instance = go.AddComponent<Toasts>();
            // The canvas's own transform is the parent of every card and recap panel.
            _instance._root = (RectTransform)go.transform;
        }

        /// <summary>Announces a new unlock and remembers it for the hunt's recap.</summary>
        public static void Unlocked(Def d, int level)
        {
            // Recorded before the checks, so the recap also lists unlocks made while notifications
            // are off or before Install.
            Recap.Add(new KeyValuePair<Def, int>(d, level));
            if (!Plugin.NotificationsOn || _instance == null) return;
            string kicker;
            string title;
            string sub;
            // A null Mod names no owning mod; otherwise the first registered mod with a matching
            // Id is used, and the kicker leaves the name out if none matches.
            ModInfo m = d.Mod == null ? null
                : Registry.Mods.FirstOrDefault(x => x.Id == d.Mod);
            // A positive level marks a challenge tier; zero marks a plain achievement.
            if (level > 0)
            {
                // Reaching the last tier gives the completed wording: with three tiers, level 3
                // counts as completed, and the subtitle shows the threshold Tiers[2].
                kicker = (level >= d.Tiers.Length ? "Défi achevé" : "Défi")
                    + " · niveau " + Ui.Roman(level);
                title = d.Name + " " + Ui.Roman(level);
                sub = "Palier de " + View.Amount(d, d.Tiers[level - 1]) + " atteint.";
            }
            else
            {
                kicker = (d.Hidden ? "Succès secret" : "Succès débloqué")
                    + (m != null ? " · " + m.Name : "");
                title = d.Name;
                sub = d.Description;
            }
            // The rarity's enum value indexes the label and colour tables, and its uppercased name
            // picks the sound; for example, Epic gives ACH_EPIC.
            kicker += " · " + Rarities.Labels[(int)d.Rarity];
            _instance._queue.Enqueue(new Pending
            {
                Kicker = kicker, Title = title, Sub = sub, Icon = d.Icon,
                Color = Rarities.Colors[(int)d.Rarity],
                Sound = "ACH_" + d.Rarity.ToString().ToUpperInvariant()
            });
        }

        public static void Notify(string title, string text, string icon,
            Color color, string kicker = "Grimoire")
        {
            // Generic notice drawn in gold with no sound key, so Spawn falls back to ACH_COMMON.
            // Nothing is queued before Install.
            _instance?._queue.Enqueue(new Pending
            {
                Title = title, Sub = text, Icon = icon, Kicker = kicker,
                Color = Gold
            });
        }

        /// <summary>Shows one unlocked achievement per rarity and challenge level.</summary>
        public static void Preview()
        {
            // Starts from an empty recap so the sample contains only the entries added below.
            BeginRecap();
            Rarity[] rarities = { Rarity.Common, Rarity.Rare, Rarity.Epic, Rarity.Legendary };
            for (int i = 0; i < rarities.Length; i++)
            {
                Rarity r = rarities[i];
                // For each rarity, picks the first non-challenge, non-hidden achievement with no
                // owning mod; a rarity with no match is skipped.
                Def d = Registry.Defs.FirstOrDefault(x => x.Rarity == r
                    && !x.IsChallenge && x.Mod == null && !x.Hidden);
                if (d != null) Unlocked(d, 0);
            }
            Def chal = Registry.Defs.FirstOrDefault(x => x.IsChallenge);
            if (chal != null) Unlocked(chal, 1);
            // Builds the recap directly, without ShowRecap's RecapOn check, using the sum of the
            // sample entries' points as the renown gained.
            _instance?.BuildRecap(Recap.Sum(e => e.Key.Points), Registry.NearlyDone(3));
        }

        /// <summary>The recap accumulates the unlockings of the current hunt.</summary>
        public static void BeginRecap() { Recap.Clear(); }

        /// <summary>
        /// Shows the recap of the hunt's unlocked achievements: every
        /// unlocking, the renown gained, and the achievements the player
        /// is about to reach, with their progress (nearly-done advisor).
        /// </summary>
        public static void ShowRecap(int renownGained)
        {
            if (_instance == null || !Plugin.RecapOn) return;
            List<Def> near = Registry.NearlyDone(3);
            // With nothing new and nothing close there is nothing worth showing, so no panel is
            // built.
            if (Recap.Count == 0 && near.Count == 0) return;
            _instance.BuildRecap(renownGained, near);
        }

        private void Update()
        {
            // Normally three cards show at once; a backlog of more than four raises the limit to
            // four so the queue drains faster.
            int cap = _queue.Count > 4 ? 4 : 3;
            while (_queue.Count > 0 && _live.Count < cap) Spawn(_queue.Dequeue());
            float y = -28f;
            for (int i = 0; i < _live.Count; i++)
            {
                Card c = _live[i];
                float age = Time.unscaledTime - c.Born;
                // Once past its life plus the fade-out, the card is destroyed; i-- keeps the loop
                // on the card that has shifted into this index.
                if (age > c.Life + OutTime)
                {
                    Destroy(c.Rect.gameObject);
                    _live.RemoveAt(i--);
                    continue;
                }
                float dx; float alpha;
                if (age < InTime)
                {
                    float p = age / InTime;
                    // Ease-out from 0 to 1 with a slight bulge. At p = 0.5 it gives e ≈ 0.9125,
                    // leaving the card 5.25 units from rest. At p = 0 the offset is the full 60,
                    // matching Spawn's start x of 32.
                    float e = 1f - Mathf.Pow(1f - p, 3f) * (1f - 1.2f * p * (1f - p));
                    dx = (1f - e) * 60f; alpha = p;
                }
                else if (age > c.Life)
                {
                    // The fade-out slides 60 units right while alpha falls to zero over OutTime.
                    float p = Mathf.Clamp01((age - c.Life) / OutTime);
                    dx = p * 60f; alpha = 1f - p;
                }
                else { dx = 0f; alpha = 1f; }
                Vector2 target = new Vector2(-28f + dx, y);
                // X follows the animation exactly, while y eases 30% of the way per frame toward
                // its slot, so the cards below glide up when one above is removed.
                c.Rect.anchoredPosition = new Vector2(target.x,
                    Mathf.Lerp(c.Rect.anchoredPosition.y, y, 0.3f));
                c.Group.alpha = alpha;
                // Slots stack downward from -28, each card taking its height plus Gap; for
                // example, a 92-tall card pushes the next slot to -130.
                y -= c.Height + Gap;
            }
            UpdateRecap();
        }

        private void Spawn(Pending p)
        {
            // A subtitle needs a taller card (92 instead of 76) and moves the text block up.
            bool hasSub = !string.IsNullOrEmpty(p.Sub);
            float height = hasSub ? 92 : 76;
            RectTransform row = Frame(_root, "Toast", p.Color);
            // Anchored and pivoted at the canvas's top-right, so negative y moves down and
            // positive x moves right.
            row.anchorMin = row.anchorMax = row.pivot = Vector2.one;
            row.sizeDelta = new Vector2(Width, height);
            // Starts in the slot it will occupy, below all live cards, at x 32, which equals
            // Update's first-frame position (-28 plus the full 60 offset).
            row.anchoredPosition = new Vector2(32f,
                -28f - _live.Sum(c => c.Height + Gap));
            // Passing half the card's height as the offset from the top centres the medal
            // vertically.
            Medal(row, p.Icon, 52f, 18f, height / 2f, 23f);

            // A text column at 86 clears the medal, which spans 18 to 70.
            float tx = 86f;
            TextMeshProUGUI kick = Ui.Text(row, p.Kicker.ToUpperInvariant(), Gap, Gold,
                FontStyles.Normal, TextAlignmentOptions.TopLeft);
            kick.characterSpacing = 3f;
            kick.overflowMode = TextOverflowModes.Ellipsis;
            kick.enableWordWrapping = false;
            float top = hasSub ? 14 : 18;
            Ui.Place(kick.rectTransform, new Vector2(0, 1), Vector2.one,
                new Vector2(tx, -top - 13), new Vector2(-18, -top));
            TextMeshProUGUI title = Ui.Text(row, p.Title, 16f, ParchmentLight,
                FontStyles.Bold, TextAlignmentOptions.TopLeft);
            title.enableWordWrapping = false;
            title.overflowMode = TextOverflowModes.Ellipsis;
            Ui.Place(title.rectTransform, new Vector2(0, 1), Vector2.one,
                new Vector2(tx, -top - 36), new Vector2(-18, -top - 15));
            if (hasSub)
            {
                TextMeshProUGUI sub = Ui.Text(row, p.Sub, 11f, TextMuted,
                    FontStyles.Normal, TextAlignmentOptions.TopLeft);
                sub.lineSpacing = -8f;
                sub.overflowMode = TextOverflowModes.Ellipsis;
                Ui.Place(sub.rectTransform, new Vector2(0, 1), Vector2.one,
                    new Vector2(tx, -height + 8), new Vector2(-18, -top - 38));
            }

            Card card = new Card
            {
                Rect = row,
                Group = row.gameObject.AddComponent<CanvasGroup>(),
                Born = Time.unscaledTime,
                Height = height
            };
            // blocksRaycasts off lets clicks pass through to the UI underneath; alpha stays 0
            // until Update applies the fade-in.
            card.Group.blocksRaycasts = false;
            card.Group.alpha = 0f;
            // If more than three toasts still wait, this card's life is cut to 70%, or 2.52 s, to
            // work through the backlog.
            card.Life = _queue.Count > 3 ? Life * 0.7f : Life;
            _live.Add(card);
            // A pending toast without a sound key falls back to the common unlock sound.
            Plugin.PlaySound(p.Sound ?? "ACH_COMMON");
        }

        /// <summary>
        /// The popup frame: a dark sliced bar with a drop shadow and a
        /// thin stripe of the accent colour along its left edge.
        /// </summary>
        private static RectTransform Frame(Transform parent, string name,
            Color accent)
        {
            // A white tint leaves the sliced frame sprite in its own colours.
            Image back = Ui.Panel(parent, name, Color.white);
            back.sprite = Art.ToastFrame;
            back.type = Image.Type.Sliced;
            Shadow sh = back.gameObject.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, .5f);
            // The shadow falls straight down, 10 units below, in half-opacity black.
            sh.effectDistance = new Vector2(0f, -10f);
            // A line of accent colour hugging the left edge.
            Image stripe = Ui.Panel(back.transform, "Rarity", accent);
            Ui.Place(stripe.rectTransform, Vector2.zero, new Vector2(0f, 1f),
                Vector2.zero, new Vector2(4f, -8f));
            return back.rectTransform;
        }

        /// <summary>
        /// A gilded medallion bearing the achievement's glyph, the way
        /// the win screen's trophy icons sit in their frame.
        /// </summary>
        private static void Medal(RectTransform parent, string icon, float size,
            float x, float yFromTop, float font)
        {
            Image back = Ui.Panel(parent, "Medal", Color.white);
            back.sprite = Art.GoldMedal;
            back.preserveAspect = true;
            // Spans size units from x and is centred vertically yFromTop below the parent's top
            // edge.
            Ui.Place(back.rectTransform, new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(x, -yFromTop - size / 2f),
                new Vector2(x + size, -yFromTop + size / 2f));
            Ui.Fill(Ui.Text(back.transform, View.Glyph(icon, "*"), font,
                Pal.Hex(0x2c1e14, 1f), FontStyles.Bold,
                TextAlignmentOptions.Center).rectTransform);
        }

        private void BuildRecap(int gained, List<Def> near)
        {
            // Only one recap exists at a time: any earlier panel is destroyed and its row groups
            // dropped before rebuilding.
            if (_recap != null) Destroy(_recap.gameObject);
            _recapRows.Clear();
            // At most eight rows are shown; the rest are summarised in one line.
            int shown = Mathf.Min(Recap.Count, 8);
            // The height sums its sections: 112 for the header, 50 per row, 26 for the overflow
            // line, 40 plus 44 per nearly-done entry, and 36 for the footer. Ten unlocks and two
            // near entries give 112 + 400 + 26 + 128 + 36 = 702.
            float height = 112 + shown * 50
                + (Recap.Count > shown ? 26 : 0)
                + (near.Count > 0 ? 40 + near.Count * 44 : 0)
                + 36;
            _recap = Frame(_root, "Recap", Gold);
            // Side panel on the left of the screen, like the deed boards.
            _recap.anchorMin = _recap.anchorMax = _recap.pivot =
                new Vector2(0f, .5f);
            _recap.sizeDelta = new Vector2(470f, height);
            // Starts off-screen at -510 (width 470 plus 40), which is also UpdateRecap's hidden
            // target, and slides in from there.
            _recap.anchoredPosition = new Vector2(-510f, 40f);
            _recapGroup = _recap.gameObject.AddComponent<CanvasGroup>();
            _recapGroup.blocksRaycasts = false;
            TextMeshProUGUI head = Ui.Text(_recap, "GRIMOIRE DES HAUTS FAITS", Gap, Gold,
                FontStyles.Normal, TextAlignmentOptions.TopLeft);
            head.characterSpacing = 3f;
            Ui.Place(head.rectTransform, new Vector2(0, 1), Vector2.one,
                new Vector2(26, -36), new Vector2(-22, -20));
            Ui.Place(Ui.Text(_recap, Recap.Count > 0
                ? "Hauts faits de la partie"
                : "Rien de nouveau cette fois…",
                22f, ParchmentLight,
                FontStyles.Bold, TextAlignmentOptions.TopLeft).rectTransform,
                new Vector2(0, 1), Vector2.one,
                new Vector2(26, -68), new Vector2(-22, -38));
            // The summary pluralises the count and shows the renown gained and the total; with no
            // unlocks it points to the nearly-done list instead.
            Ui.Place(Ui.Text(_recap, Recap.Count > 0
                ? Recap.Count + " débloqué" + (Recap.Count > 1 ? "s" : "")
                  + "  ·  <color=#e4bd75>+" + gained + " renommée</color>  ·  total "
                  + Registry.Renown
                : "Mais certains ne sont plus très loin.",
                12f, TextMuted,
                FontStyles.Normal, TextAlignmentOptions.TopLeft).rectTransform,
                new Vector2(0, 1), Vector2.one,
                new Vector2(26, -92), new Vector2(-22, -72));
            Ui.Place(Ui.Panel(_recap, "Line", Pal.Hex(0xc79a50, .3f)).rectTransform,
                new Vector2(0, 1), Vector2.one,
                new Vector2(26, -102), new Vector2(-22, -101));

            // Rows run downward from -112, each 44 tall, with 6 units between them.
            float y = -112;
            foreach (KeyValuePair<Def, int> entry in Recap.Take(shown))
            {
                Def d = entry.Key;
                RectTransform row = Ui.Rect(_recap, "Row");
                Ui.Place(row, new Vector2(0, 1), Vector2.one,
                    new Vector2(22, y - 44), new Vector2(-18, y));
                Ui.Fill(Ui.Panel(row, "Bg", new Color(0f, 0f, 0f, .22f)).rectTransform);
                Ui.Place(Ui.Panel(row, "Rarity", Rarities.Colors[(int)d.Rarity]).rectTransform,
                    Vector2.zero, new Vector2(0, 1), Vector2.zero, new Vector2(3f, 0f));
                Medal(row, d.Icon, 36f, Gap, 22, 16f);
                // Challenge entries carry their level as a Roman numeral; plain unlocks (level 0)
                // show the name alone.
                string nm = d.Name + (entry.Value > 0 ? " " + Ui.Roman(entry.Value) : "");
                TextMeshProUGUI rn = Ui.Text(row, nm, 14f, ParchmentLight,
                    FontStyles.Bold, TextAlignmentOptions.MidlineLeft);
                rn.enableWordWrapping = false;
                rn.overflowMode = TextOverflowModes.Ellipsis;
                Ui.Fill(rn.rectTransform, 56, 120);
                // The rarity colour is multiplied by 1.35 to brighten the label, and only its RGB
                // goes into the colour tag.
                Ui.Fill(Ui.Text(row, "<color=#" + ColorUtility.ToHtmlStringRGB(
                        Rarities.Colors[(int)d.Rarity] * 1.35f) + ">"
                    + Rarities.Labels[(int)d.Rarity].ToUpperInvariant()
                    + "</color>  <color=#e4bd75>+" + d.Points + "</color>", Gap, TextMuted,
                    FontStyles.Normal, TextAlignmentOptions.MidlineRight).rectTransform, 0, 12);
                // Each row lands with a tick, one beat at a time.
                CanvasGroup rg = row.gameObject.AddComponent<CanvasGroup>();
                // Rows start invisible; UpdateRecap reveals them one at a time.
                rg.alpha = 0f;
                _recapRows.Add(rg);
                y -= 50;
            }
            if (Recap.Count > shown)
            {
                Ui.Place(Ui.Text(_recap, "… et " + (Recap.Count - shown)
                    + " autre(s) : ouvrez le grimoire (" + Plugin.KeyName + ").", 11f,
                    TextMuted, FontStyles.Italic, TextAlignmentOptions.TopLeft)
                    .rectTransform, new Vector2(0, 1), Vector2.one,
                    new Vector2(26, y - 22), new Vector2(-22, y));
                y -= 26;
            }

            if (near.Count > 0)
            {
                // Nearly-done advisor: the achievements you are about to
                // reach, with their progress, so the next hunt has aims.
                TextMeshProUGUI nh = Ui.Text(_recap, "PRESQUE !", Gap, Gold,
                    FontStyles.Normal, TextAlignmentOptions.TopLeft);
                nh.characterSpacing = 3f;
                Ui.Place(nh.rectTransform, new Vector2(0, 1), Vector2.one,
                    new Vector2(26, y - 32), new Vector2(-22, y - 14));
                y -= 40;
                foreach (Def d in near)
                {
                    long goal = Registry.NextGoal(d);
                    // Progress is clamped to the next goal, so neither the bar nor the text goes
                    // past it.
                    long now = System.Math.Min(Registry.ProgressOf(d), goal);
                    Ui.Place(Ui.Text(_recap, d.Name + (d.IsChallenge
                            ? " " + Ui.Roman(Registry.Level(d) + 1) : ""),
                        13f, ParchmentLight, FontStyles.Normal,
                        TextAlignmentOptions.TopLeft).rectTransform,
                        new Vector2(0, 1), Vector2.one,
                        new Vector2(26, y - 18), new Vector2(-130, y));
                    Ui.Place(Ui.Text(_recap, View.Amount(d, now) + " / "
                        + View.Amount(d, goal), 11f, TextMuted,
                        FontStyles.Normal, TextAlignmentOptions.TopRight)
                        .rectTransform, new Vector2(1, 1), Vector2.one,
                        new Vector2(-130, y - 18), new Vector2(-22, y));
                    Image track = Ui.Panel(_recap, "Track", Pal.Hex(0x18130f, 1f));
                    Ui.Place(track.rectTransform, new Vector2(0, 1), Vector2.one,
                        new Vector2(26, y - 30), new Vector2(-22, y - 24));
                    Image fill = Ui.Panel(track.transform, "Fill",
                        Pal.Hex(0xe4bd75, 1f));
                    // The fill's width is the progress fraction, so 30 of 40 fills three quarters;
                    // a zero goal leaves the bar empty.
                    Ui.Place(fill.rectTransform, Vector2.zero, new Vector2(
                        goal > 0 ? (float)now / goal : 0f, 1f),
                        Vector2.zero, Vector2.zero);
                    y -= 44;
                }
            }

            Ui.Fill(Ui.Text(_recap, "<b>" + Plugin.KeyName + "</b>  ouvrir le grimoire", Gap,
                Pal.Hex(0x6a5d4b, 1f), FontStyles.Normal,
                TextAlignmentOptions.BottomRight).rectTransform, 26, 22, 0, 12);
            _recapBorn = Time.unscaledTime;
            // Visibility window sized to what needs reading: a fixed
            // hold plus half a second per row.
            _recapUntil = _recapBorn + 14f + shown * 0.5f;
        }

        private void UpdateRecap()
        {
            // Without a recap there is nothing to animate.
            if (_recap == null) return;
            float age = Time.unscaledTime - _recapBorn;
            // Once its time is up, or back in the menu, the recap
            // slides away and fades out.
            bool gone = Time.unscaledTime > _recapUntil
                || GameManager.State.Current == GameState.EGameState.Pregame;
            // The hidden target, minus the width minus 40, puts the panel fully past the left
            // edge; the shown target is 28. Position eases 12% of the remaining distance each
            // frame.
            float target = gone ? -_recap.sizeDelta.x - 40f : 28f;
            _recap.anchoredPosition = Vector2.Lerp(_recap.anchoredPosition,
                new Vector2(target, 40f), 0.12f);
            // The fade-in follows age over InTime; the fade-out runs at 2 per second, so a fully
            // visible panel vanishes in half a second.
            _recapGroup.alpha = gone
                ? Mathf.MoveTowards(_recapGroup.alpha, 0f, Time.unscaledDeltaTime * 2f)
                : Mathf.Clamp01(age / InTime);
            for (int i = 0; i < _recapRows.Count; i++)
            {
                // Row i starts fading in at 0.6 + 0.45i seconds and takes 0.3 s, so row 2 begins
                // at 1.5 s and is fully shown at 1.8 s.
                float appear = Mathf.Clamp01((age - .6f - i * .45f) / .3f);
                // The tick plays once per row, on the frame the row first becomes fully opaque.
                if (_recapRows[i].alpha < 1f && appear >= 1f)
                    Plugin.PlaySound("ACH_TICK", 0.4f);
                _recapRows[i].alpha = appear;
            }
            // The panel is destroyed only after the fade completes; the null then stops this
            // method until the next BuildRecap.
            if (gone && _recapGroup.alpha <= .01f)
            {
                Destroy(_recap.gameObject);
                _recap = null;
            }
        }

        /// <summary>
        /// A live toast card: its transform, its fade group, its unscaled spawn time, its lifetime
        /// before fading out, and the height used for stacking.
        /// </summary>
        private sealed class Card
        {
            public RectTransform Rect;
            public CanvasGroup Group;
            public float Born;
            public float Life;
            public float Height;
        }

        /// <summary>
        /// Toast content waiting in the queue; Color tints the accent stripe, and Sound names the
        /// sound to play, with null meaning the common one.
        /// </summary>
        private sealed class Pending
        {
            public string Title;
            public string Kicker;
            public string Sub;
            public string Icon;
            public Color Color;
            public string Sound;
        }
    }
}
