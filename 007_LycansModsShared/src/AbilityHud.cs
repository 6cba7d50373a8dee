using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LycansMods.Shared
{
    /// <summary>
    /// Les encarts de capacité à l'écran : une pastille (lettre ou icône), un titre, une ligne
    /// d'état et une barre de progression. Un mod appelle <see cref="Show"/> à chaque frame tant que
    /// l'encart doit rester ; dès qu'il cesse, l'encart disparaît. Un encart par clé, partagé par
    /// tous les mods.
    /// </summary>
    public sealed class AbilityHud : MonoBehaviour
    {
        /// <summary>Où l'encart se range.</summary>
        public enum Placement
        {
            /// <summary>Dans le coin bas gauche, les encarts empilés vers le haut.</summary>
            BottomLeft,
            /// <summary>Au milieu de l'écran, sous l'invite d'action du jeu (maintien, ouverture…).</summary>
            BelowAction
        }

        private sealed class Entry
        {
            public GameObject Root;
            public Placement Placement;
            public Image Badge;
            public TextMeshProUGUI Letter;
            public Image Icon;
            public TextMeshProUGUI Title;
            public TextMeshProUGUI Detail;
            public Image Fill;
            /// <summary>La dernière frame où un mod l'a demandé.</summary>
            public int Frame;
        }

        private static readonly Color Back = new Color(0.07f, 0.05f, 0.04f, 0.78f);
        private static readonly Color TitleColor = new Color(0.93f, 0.86f, 0.72f, 1f);
        private static readonly Color DetailColor = new Color(0.78f, 0.71f, 0.6f, 1f);
        private static readonly Color TrackColor = new Color(1f, 1f, 1f, 0.12f);

        private static AbilityHud _instance;
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();
        private RectTransform _bottomLeft;
        private RectTransform _belowAction;

        /// <summary>
        /// Montre (ou met à jour) l'encart <paramref name="key"/> pour cette frame. La clé, une
        /// lettre, s'affiche dans la pastille quand il n'y a pas d'icône ; <paramref name="progress"/>
        /// (0 à 1) remplit la barre.
        /// </summary>
        public static void Show(string key, string title, string detail, Color color, float progress, Sprite icon,
            Placement placement)
        {
            if (_instance == null) Install();
            Entry entry = _instance.Find(key, placement);

            entry.Title.text = title;
            entry.Detail.text = detail;
            entry.Badge.color = color;
            entry.Fill.color = color;
            entry.Fill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(progress), 1f);
            entry.Icon.sprite = icon;
            entry.Icon.gameObject.SetActive(icon != null);
            entry.Letter.gameObject.SetActive(icon == null);

            entry.Frame = Time.frameCount;
            if (!entry.Root.activeSelf) entry.Root.SetActive(true);
        }

        private static void Install()
        {
            GameObject root = new GameObject("LycansAbilityHud", typeof(RectTransform));
            DontDestroyOnLoad(root);
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Above the game's HUD, below the mods' windows (grimoire 5000).
            canvas.sortingOrder = 4000;
            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            // Pas de GraphicRaycaster : les encarts ne prennent aucun clic.

            _instance = root.AddComponent<AbilityHud>();
            RectTransform rect = (RectTransform)root.transform;
            _instance._bottomLeft = Column(rect, "BottomLeft", new Vector2(0f, 0f), new Vector2(0f, 0f),
                new Vector2(24f, 24f), TextAnchor.LowerLeft);
            _instance._belowAction = Column(rect, "BelowAction", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 1f),
                new Vector2(0f, -120f), TextAnchor.UpperCenter);
        }

        /// <summary>A column that grows with the cards it holds, pinned at one point of the screen.</summary>
        private static RectTransform Column(RectTransform parent, string name, Vector2 anchor, Vector2 pivot,
            Vector2 position, TextAnchor alignment)
        {
            RectTransform column = Ui.Rect(parent, name);
            column.anchorMin = column.anchorMax = anchor;
            column.pivot = pivot;
            column.anchoredPosition = position;
            VerticalLayoutGroup group = Ui.Vertical(column.gameObject, 8f);
            group.childAlignment = alignment;
            group.childForceExpandWidth = false;
            ContentSizeFitter fitter = column.gameObject.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return column;
        }

        private Entry Find(string key, Placement placement)
        {
            RectTransform column = placement == Placement.BottomLeft ? _bottomLeft : _belowAction;
            if (_entries.TryGetValue(key, out Entry entry) && entry.Root != null)
            {
                if (entry.Placement != placement)
                {
                    entry.Root.transform.SetParent(column, false);
                    entry.Placement = placement;
                }
                return entry;
            }

            entry = new Entry { Placement = placement };
            Image back = Ui.Panel(column, "Ability " + key, Back);
            Ui.Round(back, 12f);
            Ui.Layout(back, 64f, 340f);
            entry.Root = back.gameObject;

            entry.Badge = Ui.Panel(back.transform, "Badge", Color.white);
            Ui.Round(entry.Badge, 10f);
            Ui.Place(entry.Badge.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(8f, -24f), new Vector2(56f, 24f));
            entry.Letter = Ui.Text(entry.Badge.transform, key, 26f, Back, FontStyles.Bold, TextAlignmentOptions.Center);
            Ui.Fill(entry.Letter.rectTransform);
            entry.Icon = Ui.Panel(entry.Badge.transform, "Icon", Color.white);
            entry.Icon.preserveAspect = true;
            Ui.Fill(entry.Icon.rectTransform, 6f, 6f, 6f, 6f);

            entry.Title = Ui.Text(back.transform, "", 17f, TitleColor, FontStyles.Bold, TextAlignmentOptions.TopLeft);
            entry.Title.enableWordWrapping = false;
            entry.Title.overflowMode = TextOverflowModes.Ellipsis;
            Ui.Place(entry.Title.rectTransform, new Vector2(0f, 1f), Vector2.one, new Vector2(66f, -30f),
                new Vector2(-10f, -8f));
            entry.Detail = Ui.Text(back.transform, "", 14f, DetailColor, FontStyles.Normal, TextAlignmentOptions.TopLeft);
            entry.Detail.enableWordWrapping = false;
            entry.Detail.overflowMode = TextOverflowModes.Ellipsis;
            Ui.Place(entry.Detail.rectTransform, new Vector2(0f, 1f), Vector2.one, new Vector2(66f, -50f),
                new Vector2(-10f, -30f));

            Image track = Ui.Panel(back.transform, "Track", TrackColor);
            Ui.Place(track.rectTransform, Vector2.zero, new Vector2(1f, 0f), new Vector2(66f, 8f), new Vector2(-10f, 13f));
            entry.Fill = Ui.Panel(track.transform, "Fill", Color.white);
            Ui.Place(entry.Fill.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

            _entries[key] = entry;
            return entry;
        }

        /// <summary>
        /// An entry nobody asked for last frame or this one is hidden. One frame of grace, because a
        /// mod may call Show from its own LateUpdate, after this one ran.
        /// </summary>
        private void LateUpdate()
        {
            foreach (Entry entry in _entries.Values)
            {
                if (entry.Root != null && entry.Root.activeSelf && Time.frameCount - entry.Frame > 1)
                    entry.Root.SetActive(false);
            }
        }
    }
}
