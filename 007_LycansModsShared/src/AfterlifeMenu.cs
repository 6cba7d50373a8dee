using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LycansMods.Shared
{
    /// <summary>
    /// Le menu de l'au-delà : une boîte que voit le joueur local tant qu'il est mort dans une partie
    /// en cours. Les sections de <see cref="AfterlifeHooks"/> y sont construites une fois, dans leur
    /// ordre, chacune sous son titre, et rafraîchies tant qu'il est affiché. Installé une seule
    /// fois, à la première section ajoutée.
    /// </summary>
    public sealed class AfterlifeMenu : MonoBehaviour
    {
        private sealed class Built
        {
            public Hashtable Section;
            public GameObject Root;
            public TextMeshProUGUI Title;
        }

        private static AfterlifeMenu _instance;
        private readonly Dictionary<string, Built> _built = new Dictionary<string, Built>();
        private RectTransform _box;

        internal static void EnsureInstalled()
        {
            if (_instance != null) return;
            // Au-dessus des encarts (4000), sous les fenêtres des mods (grimoire 5000).
            Canvas canvas = BookUi.Overlay("LycansAfterlifeMenu", 4500);
            _instance = canvas.gameObject.AddComponent<AfterlifeMenu>();
            RectTransform box = BookUi.Panel(canvas.transform, "Box", BookUi.Page, 18f, true).rectTransform;
            // Pinned to the right edge, as wide as a card, as high as its sections.
            box.anchorMin = box.anchorMax = box.pivot = new Vector2(1f, 0.5f);
            box.anchoredPosition = new Vector2(-24f, 0f);
            box.sizeDelta = new Vector2(420f, 0f);
            BookUi.Vertical(box.gameObject, 10f, new RectOffset(20, 20, 16, 16));
            box.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            box.gameObject.SetActive(false);
            _instance._box = box;
        }

        private static bool Shown
        {
            get
            {
                PlayerController local = PlayerController.Local;
                return local != null && local.IsDead && GameManager.LocalGameState != GameState.EGameState.Pregame;
            }
        }

        private void Update()
        {
            bool shown = Shown;
            if (_box.gameObject.activeSelf != shown) _box.gameObject.SetActive(shown);
            ArrayList sections = AfterlifeHooks.Sections();
            for (int i = 0; i < sections.Count; i++)
            {
                Hashtable section = (Hashtable)sections[i];
                string id = (string)section["id"];
                // A section added again under its id replaces the one built before.
                if (!_built.TryGetValue(id, out Built built) || built.Section != section)
                {
                    if (built != null) Destroy(built.Root);
                    built = Build(section);
                }
                built.Root.transform.SetSiblingIndex(i);
                if (!shown) continue;
                built.Title.text = Translations.Text((string)section["fr"], (string)section["en"]);
                (section["refresh"] as Action)?.Invoke();
            }
        }

        /// <summary>The section's title, then the box handed to its build.</summary>
        private Built Build(Hashtable section)
        {
            string id = (string)section["id"];
            RectTransform root = BookUi.Rect(_box, "Section " + id);
            BookUi.Vertical(root.gameObject, 6f, new RectOffset());
            Built built = new Built
            {
                Section = section, Root = root.gameObject,
                Title = BookUi.Text(root, Translations.Text((string)section["fr"], (string)section["en"]), 14f,
                    BookUi.Red, FontStyles.Bold, TextAlignmentOptions.TopLeft)
            };
            _built[id] = built;
            RectTransform content = BookUi.Rect(root, "Box");
            BookUi.Vertical(content.gameObject, 6f, new RectOffset());
            (section["build"] as Action<Transform>)?.Invoke(content);
            return built;
        }
    }
}
