/*
 * Draws a full-screen market overlay with Unity's immediate-mode GUI and turns coded offers into
 * cards, purchases and spawned items. Show stores the offer codes, price, tax and a countdown, and
 * takes one cursor request per opening, which Hide gives back. While open, Update turns number
 * keys into buy requests and OnGUI draws the veil, title, timer bar, cards and pass button,
 * sending clicks to Plugin. Offers.Pick builds the codes, Offers.Describe turns one into what a
 * card shows, and Offers.Give spawns or hands over the item it names. The textures and styles are
 * built lazily on the first draw.
 */
using System.Linq;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Merchant;

// The market stall's menu: up to three random offers laid out as cards, and the pass for a tax.
internal sealed class MarketMenu : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so it points at the most recently awakened menu.
    /// </summary>
    internal static MarketMenu Instance;

    static readonly Color Gold = new(0.98f, 0.80f, 0.35f);
    static readonly Color Cream = new(0.97f, 0.93f, 0.84f);

    /// <summary>
    /// Offer codes from Offers.Pick, with -1 for an empty slot; only the first three are used. It
    /// starts empty so both loops run zero times before Show.
    /// </summary>
    int[] _offers = new int[0];

    bool _open;
    /// <summary>
    /// Both times use unscaled time, so the fade-in and the countdown bar still move when the time
    /// scale is zero.
    /// </summary>
    float _openedAt;
    float _closesAt;
    int _price;
    int _tax;

    /// <summary>
    /// Reset on every OnGUI pass, then set to the index of the card under the mouse, if any.
    /// </summary>
    int _hovered = -1;

    Texture2D _veil;
    Texture2D _bar, _barBack;
    GUIStyle _card, _cardHover, _button, _buttonHover, _iconBack;
    GUIStyle _title, _subtitle, _name, _kind, _priceStyle, _buttonStyle, _key;

    void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Calling this while already open refreshes the offers and restarts the fade and timer without
    /// a second cursor request, so requests and releases stay paired. The seconds only drive the
    /// bar; nothing here closes the menu when they run out.
    /// </summary>
    public void Show(int[] offers, float seconds, int price, int tax)
    {
        _offers = offers;
        _price = price;
        _tax = tax;

        _openedAt = Time.unscaledTime;
        _closesAt = Time.unscaledTime + seconds;

        if (!_open)
        {
            CursorControl.Request();
        }

        _open = true;
    }

    /// <summary>
    /// Releases only when open, so a second Hide does not release the cursor twice.
    /// </summary>
    public void Hide()
    {
        if (_open)
        {
            CursorControl.Release();
        }

        _open = false;
    }

    /// <summary>
    /// False when there is no GameManager; a score equal to the price is enough, e.g. score 5 and
    /// price 5.
    /// </summary>
    bool CanAfford => GameManager.Instance != null && GameManager.Instance.Score >= _price;

    void Update()
    {
        if (!_open || !CanAfford)
        {
            return;
        }

        // Keys 1 to 3 on either the top row or the keypad map to slots 0 to 2, relying on each key
        // code range being consecutive.
        for (var i = 0; i < _offers.Length && i < 3; i++)
        {
            if (Input.GetKeyDown(KeyCode.Alpha1 + i) || Input.GetKeyDown(KeyCode.Keypad1 + i))
            {
                Plugin.RequestBuy(i);
            }
        }
    }

    void OnGUI()
    {
        if (!_open)
        {
            return;
        }

        // Styles returns at once after the first call; the negative depth puts this GUI in front
        // of OnGUI code with a higher depth.
        Styles();
        GUI.depth = -1000;

        // Fade-in over 0.35 s: at 0.175 s the ratio is 0.5 and SmoothStep gives 0.5; past 0.35 s
        // it stays at 1.
        var enter = Mathf.SmoothStep(0f, 1f, (Time.unscaledTime - _openedAt) / 0.35f);
        var width = Screen.width;

        var height = Screen.height;
        // Layout is in units of a 1080-pixel-tall screen; at 720 pixels a unit is about 0.667, so
        // a card is about 167 pixels wide.
        var unit = height / 1080f;
        GUI.color = new Color(1f, 1f, 1f, enter);
        GUI.DrawTexture(new Rect(0, 0, width, height), _veil);

        // The title starts 30 units low and slides up into place as enter goes from 0 to 1.
        var titleTop = height * 0.14f + (1f - enter) * 30f * unit;

        Shadowed(new Rect(0, titleTop, width, 70f * unit), "MARCHÉ DU MATIN".Text("MORNING MARKET"), _title);
        GUI.Label(
            new Rect(0, titleTop + 68f * unit, width, 30f * unit),
            "Échange la récolte du village contre un objet".Text("Trade the village's harvest for an item"),
            _subtitle
        );

        // Fraction of the window still left, clamped to 0..1; for a 10 s window with 4 s remaining
        // it is 0.4. The 0.01 floor keeps a zero-second window from dividing by zero.
        var left = Mathf.Clamp01((_closesAt - Time.unscaledTime) / Mathf.Max(0.01f, _closesAt - _openedAt));
        var bar = new Rect(width / 2f - 260f * unit, titleTop + 108f * unit, 520f * unit, 8f * unit);

        GUI.DrawTexture(bar, _barBack);
        // The fill shifts from red at 0 time left to gold with the whole window left.
        GUI.color = new Color(Mathf.Lerp(0.9f, Gold.r, left), Mathf.Lerp(0.25f, Gold.g, left),
            Mathf.Lerp(0.2f, Gold.b, left), enter);
        GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * left, bar.height), _bar);
        GUI.color = new Color(1f, 1f, 1f, enter);

        var cardWidth = 250f * unit;
        var cardHeight = 340f * unit;
        var gap = 40f * unit;
        var shown = Mathf.Min(3, _offers.Length);
        // Centres the row: three cards at unit 1 take 3 × 250 + 2 × 40 = 830, so on a 1920-wide
        // screen the first starts at 545.
        var left0 = (width - (shown * cardWidth + (shown - 1) * gap)) / 2f;
        var top = height * 0.34f;

        _hovered = -1;

        for (var i = 0; i < shown; i++)
        {
            // An empty slot is skipped but keeps its position, since each card's x comes from its
            // index.
            if (_offers[i] < 0)
            {
                continue;
            }

            // Each card starts 0.12 s after the previous one and slides up 60 units while it fades
            // in.
            var delta = 0.12f * i;
            var alpha = Mathf.SmoothStep(0f, 1f, (Time.unscaledTime - _openedAt - delta) / 0.35f);
            var rect = new Rect(left0 + i * (cardWidth + gap), top + (1f - alpha) * 60f * unit, cardWidth, cardHeight);

            var affordable = CanAfford;
            // Hover needs the price to be met, so cards the player cannot afford neither lift nor
            // take clicks.
            var hover = affordable && rect.Contains(Event.current.mousePosition);

            if (hover)
            {
                _hovered = i;
                rect.y -= 12f * unit;
            }

            // Unaffordable cards are drawn grey and at three quarters of the current alpha.
            GUI.color = affordable ? new Color(1f, 1f, 1f, enter * alpha) : new Color(0.55f, 0.55f, 0.55f, enter * alpha * 0.75f);
            Card(rect, i, hover, unit);

            // The card is drawn before the click is checked; Use marks the event consumed so later
            // GUI code does not act on the same click.
            if (hover && Event.current.type == EventType.MouseDown && Event.current.button == 0)
            {
                Plugin.RequestBuy(i);
                Event.current.Use();
            }
        }

        GUI.color = new Color(1f, 1f, 1f, enter);

        // The pass button sits below the cards and takes clicks whether or not the price can be
        // met.
        var passRect = new Rect(width / 2f - 230f * unit, top + cardHeight + 50f * unit, 460f * unit, 52f * unit);
        var passHover = passRect.Contains(Event.current.mousePosition);

        Draw(passRect, passHover ? _buttonHover : _button);
        // Set on every draw because the styles are built once, while the unit follows the current
        // screen height.
        _buttonStyle.fontSize = Mathf.RoundToInt(19f * unit);
        GUI.Label(
            passRect,
            ("Ne rien prendre  ·  taxe de " + _tax + " récolte").Text("Take nothing  ·  " + _tax + " harvest tax"),
            _buttonStyle
        );

        if (passHover && Event.current.type == EventType.MouseDown && Event.current.button == 0)
        {
            Plugin.RequestPass();
            Event.current.Use();
        }

        GUI.color = Color.white;
    }

    void Card(Rect rect, int i, bool hover, float unit)
    {
        // Unknown or out-of-range codes come back as a "?" name, no icon and at most a kind.
        Offers.Describe(_offers[i], out var icon, out var name, out var kind);

        Draw(rect, hover ? _cardHover : _card);

        // The hotkey number, and the thing on offer with a frame behind it.
        _key.fontSize = Mathf.RoundToInt(18f * unit);
        GUI.Label(new Rect(rect.x + 14f * unit, rect.y + 10f * unit, 30f * unit, 30f * unit),
            (i + 1).ToString(), _key);

        var frame = 120f * unit;
        // The frame is 1.24 times the icon size and centred on the card; the icon sits 0.12 of a
        // frame below its top.
        var frameRect = new Rect(rect.center.x - frame * 0.62f, rect.y + 40f * unit, frame * 1.24f, frame * 1.24f);

        Draw(frameRect, _iconBack);

        var icon2 = new Rect(rect.center.x - frame / 2f, frameRect.y + frame * 0.12f, frame, frame);

        if (icon != null && icon.texture != null)
        {
            // The sprite rectangle is in pixels and is divided by the texture size into 0..1
            // texture coordinates, so an atlas sprite shows only its own region; x 64 in a
            // 256-wide texture becomes 0.25.
            var uv = icon.textureRect;
            var texture = icon.texture;

            GUI.DrawTextureWithTexCoords(icon2, texture, new Rect(uv.x / texture.width
                , uv.y / texture.height, uv.width / texture.width, uv.height / texture.height));
        }
        else
        {
            // The placeholder uses the shared name style at 64 units; the next step sets it back
            // to 26 before the item name is drawn.
            _name.fontSize = Mathf.RoundToInt(64f * unit);
            GUI.Label(icon2, "?", _name);
        }

        _name.fontSize = Mathf.RoundToInt(26f * unit);
        _kind.fontSize = Mathf.RoundToInt(15f * unit);
        _priceStyle.fontSize = Mathf.RoundToInt(19f * unit);

        GUI.Label(new Rect(rect.x, rect.y + 205f * unit, rect.width, 34f * unit), name, _name);
        GUI.Label(new Rect(rect.x, rect.y + 240f * unit, rect.width, 22f * unit), kind.ToUpperInvariant(), _kind);

        if (CanAfford)
        {
            GUI.Label(
                new Rect(rect.x, rect.y + rect.height - 58f * unit, rect.width, 30f * unit),
                ("Coût : " + _price + " récolte").Text("Cost: " + _price + " harvest"),
                _priceStyle
            );
        }
        else
        {
            // Shows 0 when there is no GameManager.
            var score = GameManager.Instance != null ? GameManager.Instance.Score : 0;
            // The price style is shared by every card and frame, so its colour is saved here and
            // restored after the warning.
            var color = _priceStyle.normal.textColor;

            _priceStyle.normal.textColor = new Color(0.95f, 0.35f, 0.30f);
            GUI.Label(
                new Rect(rect.x, rect.y + rect.height - 64f * unit, rect.width, 44f * unit),
                ("Pas assez de récolte\n" + score + " / " + _price).Text("Not enough harvest\n" + score + " / " + _price),
                _priceStyle
            );
            _priceStyle.normal.textColor = color;
        }
    }

    /// <summary>
    /// Draws a copy 3 pixels down and right in black at 60% of the current alpha, then the text
    /// itself, and leaves GUI.color as it found it.
    /// </summary>
    static void Shadowed(Rect rect, string text, GUIStyle style)
    {
        var color = GUI.color;

        GUI.color = new Color(0f, 0f, 0f, color.a * 0.6f);
        GUI.Label(new Rect(rect.x + 3f, rect.y + 3f, rect.width, rect.height), text, style);
        GUI.color = color;
        GUI.Label(rect, text, style);
    }

    void Styles()
    {
        // _title is assigned after every texture, and the other styles right after it, so it
        // serves as the guard for the whole set.
        if (_title != null)
        {
            return;
        }

        // Font sizes come from the screen height at the first build; most are reset per draw, but
        // the title and subtitle keep this first size.
        var unit = Screen.height / 1080f;

        _veil = Solid(new Color(0.03f, 0.03f, 0.06f, 0.72f));

        // The border value sets which edge of each texture is kept unstretched when the style is
        // scaled; the icon frame uses 0 and stretches the whole texture.
        _card = Slice(Rounded(new Color(0.16f, 0.12f, 0.10f, 0.96f), new Color(0.62f, 0.48f, 0.22f), 18, 3), 22);
        _cardHover = Slice(Rounded(new Color(0.24f, 0.18f, 0.12f, 0.98f), Gold, 18, 4), 22);
        _iconBack = Slice(Rounded(new Color(0.08f, 0.06f, 0.05f, 0.90f), new Color(0.45f, 0.35f, 0.18f), 60, 2), 0);
        _button = Slice(Rounded(new Color(0.18f, 0.10f, 0.09f, 0.90f), new Color(0.60f, 0.30f, 0.25f), 14, 2), 18);
        _buttonHover = Slice(Rounded(new Color(0.32f, 0.12f, 0.10f, 0.95f), new Color(0.95f, 0.45f, 0.35f), 14, 3), 18);

        _bar = Solid(Color.white);
        _barBack = Solid(new Color(1f, 1f, 1f, 0.15f));

        _title = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(54 * unit),
            fontStyle = FontStyle.Bold
        };

        _title.normal.textColor = Gold;

        _subtitle = new GUIStyle(_title) { fontSize = Mathf.RoundToInt(21 * unit), fontStyle = FontStyle.Italic };
        _subtitle.normal.textColor = new Color(Cream.r, Cream.g, Cream.b, 0.85f);

        _name = new GUIStyle(_title) { fontStyle = FontStyle.Bold, wordWrap = true };
        _name.normal.textColor = Cream;

        _kind = new GUIStyle(_title) { fontStyle = FontStyle.Normal };
        _kind.normal.textColor = new Color(0.75f, 0.65f, 0.45f);

        _priceStyle = new GUIStyle(_title) { fontStyle = FontStyle.Bold };
        _priceStyle.normal.textColor = Gold;

        _buttonStyle = new GUIStyle(_title) { fontStyle = FontStyle.Bold };
        _buttonStyle.normal.textColor = new Color(1f, 0.85f, 0.80f);

        _key = new GUIStyle(_title) { fontStyle = FontStyle.Bold };
        _key.normal.textColor = new Color(0.75f, 0.60f, 0.30f);
    }

    static GUIStyle Slice(Texture2D texture, int border)
    {
        return new GUIStyle
        {
            border = new RectOffset(border, border, border, border),
            normal = { background = texture }
        };
    }

    /// <summary>
    /// Style drawing is done only on the Repaint event; layout and input passes draw nothing.
    /// </summary>
    static void Draw(Rect rect, GUIStyle style)
    {
        if (Event.current.type == EventType.Repaint)
        {
            style.Draw(rect, false, false, false, false);
        }
    }

    /// <summary>
    /// A 1×1 texture that DrawTexture stretches over any rectangle.
    /// </summary>
    static Texture2D Solid(Color color)
    {
        var texture = new Texture2D(1, 1);

        texture.SetPixel(0, 0, color);
        texture.Apply();

        return texture;
    }

    /// <summary>
    /// Builds a 128×128 rounded rectangle. In a corner, dx and dy measure how far a pixel lies
    /// beyond the arc's centre, and distance is its signed distance outside the arc; elsewhere ring
    /// is the distance to the nearest side. Pixels less than borderWidth deep get the border
    /// colour. For radius 18, pixel (0,0) has dx = dy = 17.5 and distance ≈ 6.75, so its alpha
    /// becomes 0.
    /// </summary>
    static Texture2D Rounded(Color fill, Color border, int radius, int borderWidth)
    {
        const int size = 128;

        var texture = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: false)
        {
            wrapMode = TextureWrapMode.Clamp
        };

        var pixels = new Color[size * size];

        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var dx = Mathf.Max(radius - x - 0.5f, x - (size - radius) + 0.5f, 0f);
                var dy = Mathf.Max(radius - y - 0.5f, y - (size - radius) + 0.5f, 0f);
                var distance = Mathf.Sqrt(dx * dx + dy * dy) - radius;

                var edge = Mathf.Min(Mathf.Min(x, size - 1 - x), Mathf.Min(y, size - 1 - y));
                var corner = dx > 0 && dy > 0;

                var ring = corner ? -distance : edge;
                var color = ring < borderWidth ? border : fill;
                // Within a corner, alpha fades over about one pixel across the arc, softening the
                // curve.
                var aa = Mathf.Clamp01(-distance + 0.5f);

                color.a *= corner ? aa : 1f;

                // Flat cel shade: the top of the fill catches a little light.
                if (ring >= borderWidth)
                {
                    // Brightness goes from 0.78 at row 0 to about 1.0 at row 127.
                    var lit = 0.78f + 0.22f * y / size;

                    color = new Color(color.r * lit, color.g * lit, color.b * lit, color.a);
                }

                pixels[y * size + x] = color;
            }
        }

        texture.SetPixels(pixels);
        texture.Apply();

        return texture;
    }
}

// An offer is a code: its kind in the thousands, the index within that kind below.
internal static class Offers
{
    /// <summary>
    /// A code is kind plus index, e.g. 2003 is potion effect 3 and 3001 is the second custom item,
    /// so any index must stay below 1000.
    /// </summary>
    const int Game = 1000, Potion = 2000, Mod = 3000;

    /// <summary>
    /// Type name to French and English labels, passed in that order to Text.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, string[]> GameNames = new()
    {
        ["KeyItem"] = new[] { "Clé", "Key" },
        ["LockItem"] = new[] { "Cadenas", "Padlock" },
        ["SmokeItem"] = new[] { "Fumigène", "Smoke bomb" },
        ["SpyglassItem"] = new[] { "Longue-vue", "Spyglass" },
        ["TrapItem"] = new[] { "Piège", "Trap" },
        ["BulletItem"] = new[] { "Balle", "Bullet" }
    };

    // A few random offers: one per kind of game item but bullets, a random potion and each custom
    // item whose check passes; slots left over are -1.
    public static int[] Pick(int count)
    {
        // Dereferenced without a check, so a GameManager must exist.
        var manager = GameManager.Instance;
        var pool = new System.Collections.Generic.List<int>();

        var seen = new System.Collections.Generic.HashSet<string>();

        // One of each game item kind, so the choice is not two keys or three traps.
        for (var i = 0; i < manager.spawnableItemPrefabs.Length; i++)
        {
            var prefab = manager.spawnableItemPrefabs[i];

            // Types are matched by name; the first prefab of each type wins and its array index
            // goes into the code.
            if (prefab == null || prefab is BulletItem || !seen.Add(prefab.GetType().Name))
            {
                continue;
            }

            pool.Add(Game + i);
        }

        if (manager._potionEffects != null && manager._potionEffects.Count > 0)
        {
            // Only one potion offer, with a random effect index.
            pool.Add(Potion + UnityEngine.Random.Range(0, manager._potionEffects.Count));
        }

        // The custom items whose availability check passes.
        var custom = LycansMods.Shared.CustomItems.Definitions().Keys.ToList();

        for (var i = 0; i < custom.Count; i++)
        {
            // Element 3 of each definition is cast to a bool-returning function and called for
            // each item.
            if (((System.Func<bool>)LycansMods.Shared.CustomItems.Definitions()[custom[i]][3])())
            {
                pool.Add(Mod + i);
            }
        }

        // Shuffled, then dealt out in order, empty once the pool runs dry.
        for (var i = pool.Count - 1; i > 0; i--)
        {
            var j = UnityEngine.Random.Range(0, i + 1);
            var tmp = pool[i];

            pool[i] = pool[j];
            pool[j] = tmp;
        }

        var picks = new int[count];

        // With count 3 and a pool of two codes a and b, the result is [a, b, -1].
        for (var i = 0; i < count; i++)
        {
            picks[i] = i < pool.Count ? pool[i] : -1;
        }

        return picks;
    }

    // What a card shows for one offer.
    public static void Describe(int code, out UnityEngine.Sprite icon, out string name, out string kind)
    {
        icon = null;
        name = "?";
        kind = "";

        var manager = GameManager.Instance;

        if (code < 0 || manager == null)
        {
            return;
        }

        var at = code % 1000;

        // Integer division strips the index: 3002 / 1000 * 1000 gives 3000.
        switch (code / 1000 * 1000)
        {
            case Game:
            {
                // An index past the array still yields the "Item" kind with the "?" name.
                if (at < manager.spawnableItemPrefabs.Length && manager.spawnableItemPrefabs[at] != null)
                {
                    var prefab = manager.spawnableItemPrefabs[at];

                    icon = prefab.sprite;
                    name = GameNames.TryGetValue(prefab.GetType().Name, out var label)
                        ? label[0].Text(label[1])
                        : prefab.GetType().Name;
                }

                kind = "Objet".Text("Item");
                break;
            }
            case Potion:
            {
                // The icon comes from the effect index in the code.
                icon = EffectManager.GetPotionSprite(at);
                name = "Potion mystère".Text("Mystery potion");
                kind = "Potion".Text("Potion");
                break;
            }
            case Mod:
            {
                var names = LycansMods.Shared.CustomItems.Definitions().Keys.ToList();

                if (at < names.Count)
                {
                    icon = LycansMods.Shared.CustomItems.IconOf(names[at]);
                    name = LycansMods.Shared.CustomItems.NameOf(names[at]);
                }

                kind = "Objet rare".Text("Rare item");
                break;
            }
        }
    }

    // Hands the bought item to the player: custom items through the shared hands, game items and
    // potions spawned at the player and claimed for them.
    public static void Give(PlayerController player, int code)
    {
        var manager = GameManager.Instance;
        var runner = manager.Runner;
        var at = code % 1000;
        var position = player.transform.position;
        var rotation = player.transform.rotation;

        // Custom items are handed over directly; for the others, whatever is held is dropped first.
        if (code / 1000 * 1000 == Mod)
        {
            var names = LycansMods.Shared.CustomItems.Definitions().Keys.ToList();

            if (at < names.Count)
            {
                LycansMods.Shared.ItemHands.Give(player, names[at]);
            }

            return;
        }

        // If an item is held and cannot be dropped, nothing is given.
        if (player.Item != null && !LycansMods.Shared.ItemHands.DropHeld(player))
        {
            return;
        }

        Item item = null;

        if (code / 1000 * 1000 == Game && at < manager.spawnableItemPrefabs.Length)
        {
            item = runner.Spawn(manager.spawnableItemPrefabs[at], position, rotation);
        }
        else if (code / 1000 * 1000 == Potion && at < manager._potionEffects.Count)
        {
            var effect = manager._potionEffects[at];

            // The callback sets up the Potion component before the spawn completes, with the
            // effect index taken from the stored effect.
            item = runner.Spawn(manager.potionPrefab, position, rotation, onBeforeSpawned: (_, no) =>
                no.GetComponent<Potion>().Init(at, EffectManager.GetEffectIndex(effect)));
        }

        if (item != null)
        {
            // Claims the new item for the buyer; a code that matched neither branch spawns
            // nothing.
            item.Rpc_ClaimItem(player.Ref);
        }
    }
}
