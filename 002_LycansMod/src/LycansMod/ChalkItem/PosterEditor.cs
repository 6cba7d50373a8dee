/*
 * Runs the chalk item's poster editor as a three-state machine (Closed, Editing, Placing) that the
 * item's use action, Update and OnGUI drive together. In Editing, OnGUI draws a window whose
 * canvas paints a 64 by 32 cell grid or shows typed text, with a preview texture rebuilt only when
 * marked stale. StartPlacing freezes the current bitmap into _bits and hands the cursor back. Each
 * Update in Placing then raycasts from the camera to move a ghost poster. The use action packs
 * _bits into ints and sends them with the hit point, normal and up vector before closing.
 */
using System;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.ChalkItem
{
    /// <summary>
    /// The poster editor of the chalk item: an IMGUI window over the running
    /// game, with the cursor handed to it while it is open, and the item's use
    /// action as the way back in.
    ///
    /// The game is not paused. Closing the editor gives the cursor back.
    ///
    /// Two screens, one window:
    ///  - write or draw the poster;
    ///  - then place it: a preview follows what the player looks at, and the
    ///    item's use action puts it on the facing wall.
    /// </summary>
    internal sealed class PosterEditor : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it points at the most recently awakened editor.
        /// </summary>
        internal static PosterEditor Instance;

        private enum Mode { Closed, Editing, Placing }

        /// <summary>
        /// Ray length in world units for Aim; the placing hint quotes the same 3.5 m.
        /// </summary>
        private const float Reach = 3.5f;

        private Mode _mode = Mode.Closed;
        private bool _drawTab = true;
        private string _text = "";
        /// <summary>
        /// Indexed [x, y] as 64 columns by 32 rows; on the 512 by 256 canvas each cell is 8 by 8
        /// pixels.
        /// </summary>
        private readonly bool[,] _drawing = new bool[64, 32];
        private bool _eraser;
        private bool _thick;

        /// <summary>
        /// Snapshot taken by StartPlacing; both the ghost and Pack read this, not the live drawing.
        /// </summary>
        private bool[,] _bits = new bool[64, 32];
        /// <summary>
        /// Marks the preview texture as stale; it starts true so the first window build creates
        /// one.
        /// </summary>
        private bool _dirty = true;
        private Texture2D _preview;
        private Rect _window;

        private GameObject _ghost;
        private bool _hasHit;
        private Vector3 _hitPoint;
        private Vector3 _hitNormal;
        private Vector3 _hitUp;
        /// <summary>
        /// Previous stroke sample in cell coordinates; a negative x means no stroke is in progress.
        /// </summary>
        private Vector2 _last = new Vector2(-1f, -1f);

        private void Awake() { Instance = this; }

        internal bool IsOpen { get { return _mode != Mode.Closed; } }

        /// <summary>The item's use action: opens the editor on the first
        /// press, and puts the poster where the player is looking when
        /// placing.</summary>
        internal void OnUse()
        {
            // While Editing the use action does nothing; the window's buttons move the editor on.
            if (_mode == Mode.Closed)
            {
                Open();
                return;
            }
            if (_mode == Mode.Placing)
            {
                Post();
            }
        }

        private void Open()
        {
            _mode = Mode.Editing;
            _dirty = true;
            CursorControl.Request();
            Plugin.SetEditing(true);
        }

        private void Close()
        {
            // Only Editing still holds the cursor, since StartPlacing already released it;
            // releasing in Placing would pair one request with two releases.
            if (_mode == Mode.Editing)
            {
                CursorControl.Release();
            }
            _mode = Mode.Closed;
            // Aim only builds a ghost when none exists, so dropping it here makes the next placing
            // build one from the new _bits.
            if (_ghost != null)
            {
                Destroy(_ghost);
            }
            _ghost = null;
            Plugin.SetEditing(false);
        }

        private void StartPlacing()
        {
            _bits = Current();
            CursorControl.Release();
            _mode = Mode.Placing;
            Plugin.SetEditing(false);
        }

        private bool[,] Current()
        {
            // Cloning keeps _bits separate from _drawing, so a later Clear all does not change a
            // snapshot.
            return _drawTab ? (bool[,])_drawing.Clone() : PixelFont.Render(_text);
        }

        // --- placing ----------------------------------------------------------

        private void Update()
        {
            PlayerController local = PlayerController.Local;
            // Closes from either open mode if the local player is gone, dead, not holding the
            // chalk, or out of play; the early return keeps a null player out of Aim.
            if (_mode != Mode.Closed && (local == null || local.IsDead || !(local.Item is ChalkItem)
                || GameManager.LocalGameState != GameState.EGameState.Play))
            {
                Close();
                return;
            }

            // After this Close the mode is Closed, so the check below returns before the placing
            // keys are read.
            if (_mode == Mode.Editing && Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
            }
            if (_mode != Mode.Placing)
            {
                return;
            }
            // Right click or Escape cancels placing without sending anything.
            if (Input.GetMouseButtonDown(1) || Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }
            Aim(local);
        }

        private void Aim(PlayerController local)
        {
            // Falls back to Camera.main when the player has no local camera.
            Camera cam = local.LocalCameraHandler != null && local.LocalCameraHandler.LocalCamera != null
                ? local.LocalCameraHandler.LocalCamera : Camera.main;
            _hasHit = false;
            if (cam != null)
            {
                // Casts against every layer and skips triggers; RaycastAll returns hits in no set
                // order, hence the nearest-hit search below.
                RaycastHit[] hits = Physics.RaycastAll(cam.transform.position, cam.transform.forward,
                    Reach, ~0, QueryTriggerInteraction.Ignore);
                float best = float.MaxValue;
                foreach (RaycastHit h in hits)
                {
                    // Hits on players or items, such as the player's own body, are skipped, as are
                    // hits no nearer than the best so far; the nearest remaining hit wins.
                    if (h.distance >= best || h.collider.GetComponentInParent<PlayerController>() != null
                        || h.collider.GetComponentInParent<Item>() != null)
                    {
                        continue;
                    }
                    best = h.distance;
                    _hitPoint = h.point;
                    _hitNormal = h.normal;
                    _hasHit = true;
                }
                if (_hasHit)
                {
                    // Poster up is world up flattened onto the surface. On a floor or ceiling this
                    // is near zero: a squared length under 0.05 means the normal is within about
                    // 13 degrees of vertical. Camera forward is flattened instead, so the top
                    // points away from the viewer.
                    Vector3 up = Vector3.ProjectOnPlane(Vector3.up, _hitNormal);
                    if (up.sqrMagnitude < 0.05f)
                    {
                        up = Vector3.ProjectOnPlane(cam.transform.forward, _hitNormal);
                    }
                    _hitUp = up.normalized;
                }
            }

            // With no hit the ghost is hidden but kept for reuse.
            if (!_hasHit)
            {
                if (_ghost != null)
                {
                    _ghost.SetActive(false);
                }
                return;
            }
            if (_ghost == null)
            {
                _ghost = Posters.Create("ChalkPosterGhost", _bits, _hitPoint, _hitNormal, _hitUp, 0.6f);
            }
            _ghost.SetActive(true);
            // Pushed 0.012 along the normal so it sits just in front of the surface.
            _ghost.transform.position = _hitPoint + _hitNormal * 0.012f;
            // Forward points into the wall and up along _hitUp.
            _ghost.transform.rotation = Quaternion.LookRotation(-_hitNormal, _hitUp);
        }

        /// <summary>Sends the poster for the spot the player is looking at,
        /// then closes the editor.</summary>
        private void Post()
        {
            // Without a hit the press is ignored and placing goes on.
            if (!_hasHit)
            {
                return;
            }
            Plugin.SendPoster(Pack(_bits), _hitPoint, _hitNormal, _hitUp);
            Close();
        }

        private static int[] Pack(bool[,] bits)
        {
            // Cells are packed row-major, 32 per int: cell (5, 1) has index 1*64+5 = 69, so it
            // goes to word 2, bit 5.
            int[] words = new int[ChalkState.Rows];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    if (bits[x, y])
                    {
                        int i = y * 64 + x;
                        // Bit 31 is the sign bit, so a full top bit makes the word negative.
                        words[i / 32] |= 1 << (i % 32);
                    }
                }
            }
            return words;
        }

        // --- the GUI ----------------------------------------------------------

        private void OnGUI()
        {
            if (_mode == Mode.Placing)
            {
                DrawPlacingHint();
                return;
            }
            if (_mode != Mode.Editing)
            {
                return;
            }
            // A zero width means the window has not been shown yet, so it is centred at 560 by
            // 440.
            if (_window.width == 0f)
            {
                _window = new Rect((Screen.width - 560f) / 2f, (Screen.height - 440f) / 2f, 560f, 440f);
            }
            // Storing the returned rect keeps the position the player dragged the window to.
            _window = GUILayout.Window(7096862, _window, Draw, Translations.Text("Poster à la craie", "Chalk poster"));
        }

        private void DrawPlacingHint()
        {
            string hint = _hasHit
                ? Translations.Text("Vise un mur · [touche d'objet] poser · clic droit / Échap : annuler", "Aim at a wall · [item key] place · right click / Esc: cancel")
                : Translations.Text("Approche-toi d'un mur (3,5 m max)", "Get closer to a wall (3.5 m max)");
            // Font size follows screen height: at 1080 pixels, 1080/50 = 21.6 rounds to 22.
            GUIStyle style = new GUIStyle(GUI.skin.box) { fontSize = Mathf.RoundToInt(Screen.height / 50f), alignment = TextAnchor.MiddleCenter };
            GUI.Box(new Rect(Screen.width * 0.25f, Screen.height * 0.8f, Screen.width * 0.5f, Screen.height / 25f), hint, style);
        }

        private void Draw(int id)
        {
            GUILayout.BeginHorizontal();
            // The two toggles act as tabs; switching marks the preview stale because Current reads
            // another source.
            if (GUILayout.Toggle(_drawTab, Translations.Text("Dessiner", "Draw"), GUI.skin.button))
            {
                if (!_drawTab)
                {
                    _dirty = true;
                }
                _drawTab = true;
            }
            if (GUILayout.Toggle(!_drawTab, Translations.Text("Écrire", "Write"), GUI.skin.button))
            {
                if (_drawTab)
                {
                    _dirty = true;
                }
                _drawTab = false;
            }
            GUILayout.EndHorizontal();

            if (!_drawTab)
            {
                GUILayout.Label(Translations.Text("Message (" + 40 + " caractères max, majuscules) :",
                    "Message (" + 40 + " characters max, capitals):"));
                GUI.SetNextControlName("ChalkText");
                // TextField cuts input at 40 characters, matching the label.
                string text = GUILayout.TextField(_text, 40);
                if (text != _text)
                {
                    _text = text;
                    _dirty = true;
                }
            }

            // Reserves 512 by 256 pixels, then centres it horizontally in the window.
            Rect canvas = GUILayoutUtility.GetRect(512f, 256f, GUILayout.ExpandWidth(false));
            canvas.x = (_window.width - 512f) / 2f;
            if (_drawTab)
            {
                // Painting runs before the preview rebuild so a stroke shows in the same event.
                Paint(canvas);
            }
            if (_dirty || _preview == null)
            {
                // The old texture is destroyed so textures do not pile up.
                if (_preview != null)
                {
                    Destroy(_preview);
                }
                _preview = Posters.Texture(Current(), 1f);
                _dirty = false;
            }
            GUI.DrawTexture(canvas, _preview);

            if (_drawTab)
            {
                GUILayout.BeginHorizontal();
                // Chalk and Eraser are shown as exclusive states of one flag.
                if (GUILayout.Toggle(!_eraser, Translations.Text("Craie", "Chalk"), GUI.skin.button))
                {
                    _eraser = false;
                }
                if (GUILayout.Toggle(_eraser, Translations.Text("Gomme", "Eraser"), GUI.skin.button))
                {
                    _eraser = true;
                }
                _thick = GUILayout.Toggle(_thick, Translations.Text("Trait épais", "Thick line"), GUI.skin.button);
                if (GUILayout.Button(Translations.Text("Tout effacer", "Clear all")))
                {
                    // Clears only the drawing; typed text stays.
                    Array.Clear(_drawing, 0, _drawing.Length);
                    _dirty = true;
                }
                GUILayout.EndHorizontal();
            }

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(Translations.Text("Annuler (Échap)", "Cancel (Esc)"), GUILayout.Height(30f)))
            {
                Close();
            }
            if (GUILayout.Button(Translations.Text("Poser sur un mur →", "Put on a wall →"), GUILayout.Height(30f)))
            {
                StartPlacing();
            }
            GUILayout.EndHorizontal();
            // Only the top 20 pixels drag the window, so canvas drags still paint.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 20f));
        }

        /// <summary>Chalk on the canvas: presses and drags stamp the cell under
        /// the cursor (a thick brush thickens the stroke), and releasing the
        /// mouse button ends the stroke.</summary>
        private void Paint(Rect canvas)
        {
            Event ev = Event.current;
            // Any mouse release ends the stroke, even off the canvas, so the next press starts a
            // fresh dot.
            if (ev.type == EventType.MouseUp)
            {
                _last = new Vector2(-1f, -1f);
            }
            if ((ev.type != EventType.MouseDown && ev.type != EventType.MouseDrag) || ev.button != 0
                || !canvas.Contains(ev.mousePosition))
            {
                return;
            }
            // Pixel offset divided by 8 gives cell units: 100 pixels in gives 12.5, which Dot
            // floors to column 12.
            Vector2 cell = new Vector2((ev.mousePosition.x - canvas.x) / 8f, (ev.mousePosition.y - canvas.y) / 8f);
            // One dot per press; dragging lays the points between samples so a
            // fast stroke does not gap out.
            Vector2 from = _last.x < 0f ? cell : _last;
            // Two samples per cell of distance: a jump of 10 cells gives 20 steps, so 21 dots half
            // a cell apart.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(from, cell) * 2f));
            for (int i = 0; i <= steps; i++)
            {
                Dot(Vector2.Lerp(from, cell, i / (float)steps));
            }
            _last = cell;
            _dirty = true;
            // Consuming the event stops the window drag and other controls from also using it.
            ev.Use();
        }

        private void Dot(Vector2 p)
        {
            // A thick brush stamps a 3 by 3 block around the cell, a thin one a single cell; cells
            // off the grid are dropped.
            int r = _thick ? 1 : 0;
            for (int dy = -r; dy <= r; dy++)
            {
                for (int dx = -r; dx <= r; dx++)
                {
                    int x = Mathf.FloorToInt(p.x) + dx;
                    int y = Mathf.FloorToInt(p.y) + dy;
                    if (x >= 0 && x < 64 && y >= 0 && y < 32)
                    {
                        // The eraser writes false, the chalk writes true.
                        _drawing[x, y] = !_eraser;
                    }
                }
            }
        }
    }
}
