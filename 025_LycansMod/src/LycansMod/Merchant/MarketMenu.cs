/*
 * Draws a full-screen market overlay with IMGUI and turns clicks or the digit keys into buy and
 * pass requests for Plugin. Show stores the offer codes, the price, the tax and a closing time,
 * and takes the shared cursor; Hide gives the cursor back. While the overlay is open, OnGUI builds
 * its textures and styles once, fades the screen in and draws a countdown bar. It then draws one
 * card per offer through Card and Offers.Describe, while Update listens for the digit keys.
 * Whether the player can pay is read again from GameManager's score on every frame and is never
 * stored.
 */
using System;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Merchant
{
    // Card screen shown when the market opens : up to three offers, bought with a click or the digit keys.
    internal sealed class MarketMenu : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this, so the last MarketMenu to wake replaces any earlier one.
        /// </summary>
        internal static MarketMenu Instance;

        /// <summary>
        /// Read by Update and OnGUI; it also makes Show request the cursor and Hide release it only
        /// once per open period, so the two calls stay paired.
        /// </summary>
        private bool _open;
        /// <summary>
        /// Both are on Time.unscaledTime, so the fade-in and the countdown keep running when
        /// Time.timeScale is zero.
        /// </summary>
        private float _openedAt, _closesAt;
        /// <summary>
        /// Offer codes from Offers.Pick. A negative code marks an empty slot whose card is skipped,
        /// and only the first three codes are used.
        /// </summary>
        private int[] _offers = new int[0];
        private int _price, _tax;
        /// <summary>
        /// Index of the card under the mouse. Each OnGUI pass resets it to -1.
        /// </summary>
        private int _hovered = -1;

        /// <summary>
        /// Styles builds these on the first draw, so they stay null until the menu first opens.
        /// </summary>
        private Texture2D? _veil, _bar, _barBack;
        private GUIStyle? _card, _cardHover, _button, _buttonHover, _iconBack;
        private GUIStyle? _title, _subtitle, _name, _kind, _priceStyle, _buttonStyle, _key;

        private static readonly Color Gold = new Color(0.98f, 0.80f, 0.35f);
        private static readonly Color Cream = new Color(0.97f, 0.93f, 0.84f);

        private void Awake() => Instance = this;

        /// <summary>
        /// Can be called again while the menu is open, which replaces the offers and restarts the
        /// fade and the timer; the cursor is requested only on the first call.
        /// </summary>
        public void Show(int[] offers, float seconds, int price, int tax)
        {
            _offers = offers;
            _price = price;
            _tax = tax;
            _openedAt = Time.unscaledTime;
            _closesAt = Time.unscaledTime + seconds;
            if (!_open)
                LycansMods.Shared.CursorControl.Request();
            _open = true;
        }

        public void Hide()
        {
            if (_open)
                LycansMods.Shared.CursorControl.Release();
            _open = false;
        }

        /// <summary>
        /// One price applies to every offer. With no GameManager nothing is affordable.
        /// </summary>
        private bool CanAfford => GameManager.Instance != null && GameManager.Instance.Score >= _price;

        private void Update()
        {
            // The keys do nothing while the player cannot pay, which matches the greyed-out cards.
            if (!_open || !CanAfford)
                return;
            // Alpha1 + i and Keypad1 + i map slots 0 to 2 onto keys 1 to 3 on both the number row
            // and the keypad.
            for (int i = 0; i < _offers!.Length && i < 3; i++)
                if (Input.GetKeyDown(KeyCode.Alpha1 + i) || Input.GetKeyDown(KeyCode.Keypad1 + i))
                    Plugin.RequestBuy(i);
        }

        private void OnGUI()
        {
            if (!_open)
                return;
            Styles();
            // A lower GUI.depth draws this menu above other OnGUI scripts.
            GUI.depth = -1000;

            // Eased fade factor that climbs from 0 to 1 over 0.35 s; 0.175 s after Show the ratio
            // is 0.5 and SmoothStep gives 0.5, and later times stay at 1.
            float enter = Mathf.SmoothStep(0f, 1f, (Time.unscaledTime - _openedAt) / 0.35f);
            float w = Screen.width, h = Screen.height;
            // The layout is built for a 1080-pixel-high screen and scaled by height. At 720 pixels
            // unit is about 0.667, so a 250-unit card is about 167 pixels wide.
            float unit = h / 1080f;

            GUI.color = new Color(1f, 1f, 1f, enter);
            GUI.DrawTexture(new Rect(0f, 0f, w, h), _veil!);

            // The title starts 30 units lower and slides up into place as enter goes from 0 to 1.
            float titleY = h * 0.14f + (1f - enter) * 30f * unit;
            Shadowed(new Rect(0f, titleY, w, 70f * unit), Translations.Text("MARCHÉ DU MATIN", "MORNING MARKET"), _title!);
            GUI.Label(new Rect(0f, titleY + 68f * unit, w, 30f * unit),
                Translations.Text("Échange la récolte du village contre un objet", "Trade the village's harvest for an item"), _subtitle!);

            // Countdown of the remaining time before the market closes.
            float left = Mathf.Clamp01((_closesAt - Time.unscaledTime) / Mathf.Max(0.01f, _closesAt - _openedAt));
            Rect bar = new Rect(w / 2f - 260f * unit, titleY + 108f * unit, 520f * unit, 8f * unit);
            GUI.DrawTexture(bar, _barBack!);
            // The fill shrinks as time runs out: with 20 s in total and 5 s gone, left is 0.75.
            // Its colour moves from red at 0 to Gold at 1, and the Max(0.01) divisor avoids
            // dividing by zero when Show was given zero seconds.
            GUI.color = new Color(Mathf.Lerp(0.9f, Gold.r, left), Mathf.Lerp(0.25f, Gold.g, left), Mathf.Lerp(0.2f, Gold.b, left), enter);
            GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * left, bar.height), _bar!);
            GUI.color = new Color(1f, 1f, 1f, enter);

            float cardW = 250f * unit, cardH = 340f * unit, gap = 40f * unit;
            int count = Mathf.Min(3, _offers!.Length);
            // Centres the row of cards. Three 250-unit cards and two 40-unit gaps span 830 units,
            // so at 1920x1080 the first card starts at x = 545.
            float left0 = (w - (count * cardW + (count - 1) * gap)) / 2f;
            float top = h * 0.34f;

            _hovered = -1;
            for (int i = 0; i < count; i++)
            {
                if (_offers[i] < 0)
                    continue;
                // Each card starts its own 0.35 s rise 0.12 s after the card before it, so the
                // third card finishes at 0.59 s.
                float d = 0.12f * i;
                float e = Mathf.SmoothStep(0f, 1f, (Time.unscaledTime - _openedAt - d) / 0.35f);
                Rect rect = new Rect(left0 + i * (cardW + gap), top + (1f - e) * 60f * unit, cardW, cardH);
                bool affordable = CanAfford;
                // Hover, the 12-unit lift and clicks are all turned off when the score is too low.
                // Such cards are drawn grey and more transparent.
                bool hover = affordable && rect.Contains(Event.current.mousePosition);
                if (hover)
                {
                    _hovered = i;
                    rect.y -= 12f * unit;
                }
                GUI.color = affordable ? new Color(1f, 1f, 1f, enter * e) : new Color(0.55f, 0.55f, 0.55f, enter * e * 0.75f);
                Card(rect, i, hover, unit);
                // Event.Use marks the click as consumed, so other GUI code in the same pass
                // ignores it.
                if (hover && Event.current.type == EventType.MouseDown && Event.current.button == 0)
                {
                    Plugin.RequestBuy(i);
                    Event.current.Use();
                }
            }
            GUI.color = new Color(1f, 1f, 1f, enter);

            // The pass button does not check the score, so it can be pressed whatever the player
            // holds.
            Rect skip = new Rect(w / 2f - 230f * unit, top + cardH + 50f * unit, 460f * unit, 52f * unit);
            bool skipHover = skip.Contains(Event.current.mousePosition);
            Draw(skip, skipHover ? _buttonHover! : _button!);
            // Font sizes are set again from unit on every draw because the styles are created only
            // once.
            _buttonStyle!.fontSize = Mathf.RoundToInt(19f * unit);
            GUI.Label(skip, Translations.Text("Ne rien prendre  ·  taxe de " + _tax + " récolte", "Take nothing  ·  " + _tax + " harvest tax"), _buttonStyle);
            if (skipHover && Event.current.type == EventType.MouseDown && Event.current.button == 0)
            {
                Plugin.RequestPass();
                Event.current.Use();
            }

            // Resets the global tint so that later OnGUI code is not faded.
            GUI.color = Color.white;
        }

        private void Card(Rect rect, int i, bool hover, float unit)
        {
            // For empty or unknown codes Describe leaves its fallbacks: the name "?" and no icon.
            Offers.Describe(_offers![i], out Sprite? icon, out string name, out string kind);

            Draw(rect, hover ? _cardHover! : _card!);

            _key!.fontSize = Mathf.RoundToInt(18f * unit);
            // Shows the digit key that buys this card, one-based.
            GUI.Label(new Rect(rect.x + 14f * unit, rect.y + 10f * unit, 30f * unit, 30f * unit), (i + 1).ToString(), _key);

            float size = 120f * unit;
            // The dark frame is 1.24 times the icon size and centred on the card. The icon sits
            // 0.12 of its size inside the frame.
            Rect frame = new Rect(rect.center.x - size * 0.62f, rect.y + 40f * unit, size * 1.24f, size * 1.24f);
            Draw(frame, _iconBack!);
            Rect iconRect = new Rect(rect.center.x - size / 2f, frame.y + size * 0.12f, size, size);
            if (icon != null && icon.texture != null)
            {
                // Sprites can sit inside an atlas, and textureRect is in pixels, so dividing by
                // the atlas size gives the 0 to 1 coordinates that DrawTextureWithTexCoords needs.
                // For example, a 128-pixel sprite at x = 256 in a 1024-wide atlas maps to x 0.25
                // and width 0.125.
                Rect uv = icon.textureRect;
                Texture2D atlas = icon.texture;
                GUI.DrawTextureWithTexCoords(iconRect, atlas, new Rect(uv.x / atlas.width, uv.y / atlas.height, uv.width / atlas.width, uv.height / atlas.height));
            }
            else
            {
                // Without an icon, a large question mark fills the icon area. The name style's
                // size is set back to 26 units right after.
                _name!.fontSize = Mathf.RoundToInt(64f * unit);
                GUI.Label(iconRect, "?", _name);
            }

            _name!.fontSize = Mathf.RoundToInt(26f * unit);
            _kind!.fontSize = Mathf.RoundToInt(15f * unit);
            GUI.Label(new Rect(rect.x, rect.y + 205f * unit, rect.width, 34f * unit), name, _name);
            GUI.Label(new Rect(rect.x, rect.y + 240f * unit, rect.width, 22f * unit), kind.ToUpperInvariant(), _kind);

            _priceStyle!.fontSize = Mathf.RoundToInt(19f * unit);
            // Affordable cards show the price. Otherwise the card shows the current score against
            // the price in red.
            if (CanAfford)
            {
                GUI.Label(new Rect(rect.x, rect.y + rect.height - 58f * unit, rect.width, 30f * unit),
                    Translations.Text("Coût : " + _price + " récolte", "Cost: " + _price + " harvest"), _priceStyle);
            }
            else
            {
                int score = GameManager.Instance != null ? GameManager.Instance.Score : 0;
                // Every card shares this style and it is kept between frames, so the red colour is
                // put back right after the label.
                Color saved = _priceStyle.normal.textColor;
                _priceStyle.normal.textColor = new Color(0.95f, 0.35f, 0.30f);
                GUI.Label(new Rect(rect.x, rect.y + rect.height - 64f * unit, rect.width, 44f * unit),
                    Translations.Text("Pas assez de récolte\n" + score + " / " + _price, "Not enough harvest\n" + score + " / " + _price), _priceStyle);
                _priceStyle.normal.textColor = saved;
            }
        }

        /// <summary>
        /// Draws the text twice: first shifted 3 pixels in black at 60 percent of the current alpha
        /// as a drop shadow, then in place with the caller's tint.
        /// </summary>
        private static void Shadowed(Rect rect, string text, GUIStyle style)
        {
            Color main = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, main.a * 0.6f);
            GUI.Label(new Rect(rect.x + 3f, rect.y + 3f, rect.width, rect.height), text, style);
            GUI.color = main;
            GUI.Label(rect, text, style);
        }

        private void Styles()
        {
            // _title doubles as the built flag. The title and subtitle sizes keep the screen
            // height of this first call, whereas the other text styles get their sizes reassigned
            // while drawing.
            if (_title != null)
                return;
            float unit = Screen.height / 1080f;

            _veil = Solid(new Color(0.03f, 0.03f, 0.06f, 0.72f));
            // The rounded textures become nine-sliced backgrounds for the cards, the icon frame
            // and the pass button.
            _card = Slice(Rounded(new Color(0.16f, 0.12f, 0.10f, 0.96f), new Color(0.62f, 0.48f, 0.22f), 18, 3), 22);
            _cardHover = Slice(Rounded(new Color(0.24f, 0.18f, 0.12f, 0.98f), Gold, 18, 4), 22);
            _iconBack = Slice(Rounded(new Color(0.08f, 0.06f, 0.05f, 0.9f), new Color(0.45f, 0.35f, 0.18f), 60, 2), 0);
            _button = Slice(Rounded(new Color(0.18f, 0.10f, 0.09f, 0.9f), new Color(0.6f, 0.3f, 0.25f), 14, 2), 18);
            _buttonHover = Slice(Rounded(new Color(0.32f, 0.12f, 0.10f, 0.95f), new Color(0.95f, 0.45f, 0.35f), 14, 3), 18);
            _bar = Solid(Color.white);
            _barBack = Solid(new Color(1f, 1f, 1f, 0.15f));

            _title = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(54f * unit), fontStyle = FontStyle.Bold };
            _title.normal.textColor = Gold;
            _subtitle = new GUIStyle(_title) { fontSize = Mathf.RoundToInt(21f * unit), fontStyle = FontStyle.Italic };
            _subtitle.normal.textColor = new Color(Cream.r, Cream.g, Cream.b, 0.85f);
            // Every text style copies _title, so each one inherits centred alignment.
            _name = new GUIStyle(_title) { fontStyle = FontStyle.Bold, wordWrap = true };
            _name.normal.textColor = Cream;
            _kind = new GUIStyle(_title) { fontStyle = FontStyle.Normal };
            _kind.normal.textColor = new Color(0.75f, 0.65f, 0.45f);
            _priceStyle = new GUIStyle(_title) { fontStyle = FontStyle.Bold };
            _priceStyle.normal.textColor = Gold;
            _buttonStyle = new GUIStyle(_title) { fontStyle = FontStyle.Bold };
            _buttonStyle.normal.textColor = new Color(1f, 0.85f, 0.8f);
            _key = new GUIStyle(_title) { fontStyle = FontStyle.Bold };
            _key.normal.textColor = new Color(0.75f, 0.6f, 0.3f);
        }

        /// <summary>
        /// The border keeps the rounded corners at their pixel size when the style is stretched to
        /// fill a card. With a border of 0 the whole texture stretches.
        /// </summary>
        private static GUIStyle Slice(Texture2D texture, int border)
            => new GUIStyle { border = new RectOffset(border, border, border, border), normal = { background = texture } };

        private static void Draw(Rect rect, GUIStyle style)
        {
            // OnGUI runs once per event, and drawing backgrounds only on Repaint skips the layout
            // and input passes.
            if (Event.current.type == EventType.Repaint)
                style.Draw(rect, false, false, false, false);
        }

        /// <summary>
        /// A 1x1 texture that DrawTexture stretches into a flat block of colour.
        /// </summary>
        private static Texture2D Solid(Color color)
        {
            Texture2D t = new Texture2D(1, 1);
            t.SetPixel(0, 0, color);
            t.Apply();
            return t;
        }

        // Rounded rectangle with an antialiased frame of the requested colour.
        private static Texture2D Rounded(Color fill, Color border, int radius, int borderWidth)
        {
            const int size = 128;
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // dx and dy measure how far the pixel centre lies inside a corner zone,
                    // meaning within radius of both edges. Along the straight edges both are 0.
                    float dx = Math.Max(0, Math.Max(radius - x - 0.5f, x + 0.5f - (size - radius)));
                    float dy = Math.Max(0, Math.Max(radius - y - 0.5f, y + 0.5f - (size - radius)));
                    // Signed distance to the corner arc, negative inside the shape and positive
                    // outside. With radius 18, pixel (0,0) gives dx = dy = 17.5, a distance of
                    // about 24.7 and d of about 6.7, so that pixel ends up fully transparent.
                    float d = Mathf.Sqrt(dx * dx + dy * dy) - radius;
                    float edge = Math.Min(Math.Min(x, size - 1 - x), Math.Min(y, size - 1 - y));
                    bool corner = dx > 0 && dy > 0;
                    // m is how deep the pixel lies inside the shape: the arc distance in the
                    // corners and the distance to the nearest texture edge elsewhere. Pixels
                    // shallower than borderWidth take the frame colour.
                    float m = corner ? -d : edge;

                    Color c = m < borderWidth ? border : fill;
                    // Only corner pixels are faded, across about one pixel at the arc, which gives
                    // the antialiased edge.
                    float alpha = Mathf.Clamp01(-d + 0.5f);
                    c.a *= corner ? alpha : 1f;

                    // A gentle vertical sheen, only on the fill, so the frame stays crisp.
                    if (m >= borderWidth)
                    {
                        // Brightness runs from 0.78 on row 0 to just under 1 on the last row.
                        float light = 0.78f + 0.22f * y / size;
                        c = new Color(c.r * light, c.g * light, c.b * light, c.a);
                    }
                    pixels[y * size + x] = c;
                }
            }
            t.SetPixels(pixels);
            t.Apply();
            return t;
        }
    }
}
