using System.Collections.Generic;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.EcholocationPotion;

// Le monde disparaît. Le joueur naît d'une pulsation : un anneau parcourt le terrain au guide de
// vague et y peint, trait à trait, la silhouette de ce qu'il atteint. Plus d'écho, plus rien.
//
// Les traits vivent dans un calque libre, et la caméra vue n'affiche plus que ce calque, sur fond noir.
// Chaque surface est une liste de traits, chaque trait porte sa lumière : la vague voyage d'un sommet
// au suivant. Rien d'autre n'est affiché que ces lignes.
internal sealed class Echo : MonoBehaviour {
    /// <summary>
    /// Distances are in metres and times in seconds. A wave front moves at WaveSpeed m/s, and Band
    /// is half the width of the lit ring.
    /// </summary>
    const float Radius = 60f, WaveSpeed = 22f, Band = 2.2f, Decay = 0.8f, FeatureAngle = 22f, Reach = 1.4f;
    const float SonarDecay = 2.4f, Cross = 0.09f;
    const int MaxEdgesPerMesh = 30_000, MaxTrisPerMesh = 150_000;
    const float GridStep = 2f;

    // Résonance : nombre d'impacts de rayons gardés à la fois.
    const int SonarCapacity = 16_000;

    static readonly Color Tint = new(0.45f, 0.85f, 1f);
    static readonly Color Gold = new(1f, 0.82f, 0.35f);

    // Un trait du monde. Le calque entier tourne sur un seul shader canal de sommet : chaque ligne
    // a sa lumière, la alpha sculpte la forme de l'objet dans la couleur nocturne.
    sealed class Wire { public GameObject Go; public Mesh Mesh; public Vector3[] V; public float[] Lit; public Color32[] C; public Bounds B; public bool Glowing; public float Floor; public Color Tint = Echo.Tint; }
    sealed class Pulse { public Vector3 O; public float Start, Max, Strength; }

    static Echo _instance;
    bool _on;
    int _layer = -1;
    Camera _cam;
    int _savedMask;
    CameraClearFlags _savedClear;
    Color _savedBg;
    Material _mat;
    readonly Dictionary<int, Wire> _wires = new();   // geometrie du monde, par collider
    readonly List<Wire> _terrain = new();
    readonly Dictionary<Loot, Wire> _loots = new();  // butin : doré
    readonly Dictionary<Item, Wire> _items = new();
    readonly List<Pulse> _pulses = new();
    readonly Dictionary<PlayerController, Ghost> _ghosts = new();
    float _nextScan, _nextStep, _nextHeart, _nextVoice;
    Vector3 _lastScan, _lastTerrain, _lastPos;

    // Choc sonore : tout ce qu'on entend assez près se traduit en vague.
    public static void Install(GameObject host) {
        _instance = host.AddComponent<Echo>();
        // Echo écoute tout : pas, bruits, voix.
        On.AudioManager.PlayPosition += (orig, clip, position, target, maxDistance, volume) => {
            // The original call runs first, so the sound plays whether or not the effect is
            // active. The null-conditional guards calls that arrive before Install has assigned
            // the instance.
            var source = orig(clip, position, target, maxDistance, volume);
            _instance?.Sound(position, maxDistance, volume);
            return source;
        };
        On.AudioManager.PlayAndFollow += (orig, clip, target, mixer, maxDistance, volume) => {
            orig(clip, target, mixer, maxDistance, volume);
            // A sound with no target has no position, so it makes no wave.
            if (target != null) _instance?.Sound(target.position, maxDistance, volume);
        };
    }

    void Sound(Vector3 at, float maxDistance, float volume) {
        // A sound is ignored when it is farther from the camera than its own range plus 8 m, with
        // the range counted as at least 8 m. For example, a 5 m sound is heard up to 16 m away.
        if (!_on || _cam == null || Vector3.Distance(at, _cam.transform.position) > Mathf.Max(maxDistance, 8f) + 8f) return;
        // Sound reach is 90 % of the clip's range, clamped to 6..32 m before Reach and
        // Plugin.Range scale it.
        Emit(at, Mathf.Clamp(maxDistance * 0.9f, 6f, 32f), Mathf.Clamp(volume, 0.35f, 1f));
    }

    void Emit(Vector3 at, float max, float strength) {
        var pulse = new Pulse { O = at, Start = Time.time, Max = max * Reach * Plugin.Range, Strength = strength };
        _pulses.Add(pulse);
        // Only pulses of strength 0.3 or more cast rays. Sound volumes are clamped to at least
        // 0.35, so every heard sound does.
        if (strength >= 0.3f) Sonar(pulse);
    }

    // ---------------------------------------------------------------- cycle

    void Update() {
        var local   = PlayerController.Local;
        var state   = GameManager.LocalGameState;
        bool want   = local != null && local.Object != null && local.Object.IsValid && !local.IsDead
                      && (state == GameState.EGameState.Play || state == GameState.EGameState.End)
                      && Plugin.Active(local);

        if (want && !_on) Begin(local);
        else if (!want && _on) End();
        if (!_on) return;

        float now = Time.time;
        if (now >= _nextScan || Vector3.Distance(local.transform.position, _lastScan) > 12f)
            Scan(local.transform.position);

        Sources(local);
        Light(local.transform.position);
    }

    // À chaque image : la caméra vue ne doit voir que notre calque, sur fond noir.
    void LateUpdate() {
        if (!_on || _cam == null) return;
        // This is applied every frame after Update, so any change made to the camera earlier in
        // the frame is overridden before rendering.
        _cam.cullingMask      = 1 << _layer;
        _cam.clearFlags       = CameraClearFlags.SolidColor;
        _cam.backgroundColor  = Color.black;
    }

    void Begin(PlayerController local) {
        _cam = local.LocalCameraHandler != null ? local.LocalCameraHandler.LocalCamera : Camera.main;
        // Without a camera the effect does not start and _on stays false, so Update tries Begin
        // again on the next frame.
        if (_cam == null) return;
        if (_layer < 0) _layer = FreeLayer();

        if (_mat == null) { _mat = new Material(Shader.Find("Sprites/Default")) { name = "EchoWire" }; }

        // The camera state is saved before _on is set. End restores exactly these values.
        _savedMask  = _cam.cullingMask;
        _savedClear = _cam.clearFlags;
        _savedBg    = _cam.backgroundColor;
        _on = true;
        _lastPos    = local.transform.position;
        _nextScan   = 0f;
        // A far-off sentinel guarantees that the first Scan rebuilds the terrain grid.
        _lastTerrain = new Vector3(99999f, 0, 0);
        BuildSonar();
        Scan(local.transform.position);
        // Le grondement de départ : on voit la carte se peindre depuis les pieds.
        Emit(local.transform.position + Vector3.up, 14f, 1f);
        LycansMods.Shared.Log.Info($"[Echolocation] Le monde disparaît (couche {_layer}).");
    }

    void End() {
        _on = false;
        // The camera is restored before any objects are destroyed, and _cam can be null if Begin
        // had bailed out.
        if (_cam != null) {
            _cam.cullingMask     = _savedMask;
            _cam.clearFlags      = _savedClear;
            _cam.backgroundColor = _savedBg;
        }
        foreach (var w in _wires.Values) Kill(w);
        foreach (var w in _terrain) Kill(w);
        foreach (var kv in _loots) Kill(kv.Value);
        foreach (var kv in _items) Kill(kv.Value);
        foreach (var g in _ghosts.Values) Kill(g);
        // The sonar buffer is rebuilt on each Begin, so dropping it here frees its 64 000-vertex
        // mesh.
        Kill(_sonar);
        _sonar = null;
        _wires.Clear();
        _terrain.Clear();
        _loots.Clear();
        _items.Clear();
        _ghosts.Clear();
        _pulses.Clear();
    }

    // Un calque libre : seul notre mesh y vit.
    static int FreeLayer() {
        // Only user layers 8..31 are searched, from the top down, for one without a name. If none
        // is free, 31 is used anyway.
        for (int i = 31; i >= 8; i--)
            if (string.IsNullOrEmpty(LayerMask.LayerToName(i)))
                return i;
        return 31;
    }

    // ---------------------------------------------------------------- sources de vague

    void Sources(PlayerController local) {
        float now = Time.time;
        Vector3 pos = local.transform.position;

        // Speed counts horizontal movement only. Deltatime is clamped to 1 ms so a zero-length
        // frame cannot divide by zero.
        float speed = Flat(pos, _lastPos) / Mathf.Max(Time.deltaTime, 0.001f);
        _lastPos = pos;
        int move = local.MovementAction;

        if (speed > 0.6f && now >= _nextStep) {
            // The step interval and the wave size depend on MovementAction. Value 2 steps every
            // 0.33 s with a 13 m reach, value 1 every 0.8 s with a weak 3 m reach, and anything
            // else every 0.48 s with 8 m.
            _nextStep = now + (move == 2 ? 0.33f : (move == 1 ? Decay : 0.48f));
            Emit(pos + Vector3.up * 0.3f, move == 2 ? 13f : (move == 1 ? 3f : 8f),
                 move == 1 ? 0.35f : 0.7f);
        }

        // La voix porte : plus haute, avant de s'éteindre.
        if (local.IsTalking && now >= _nextVoice) {
            _nextVoice = now + 0.35f;
            Emit(pos + Vector3.up * 1.6f, 10f, 0.6f);
        }

        // Le cœur bat : une petite vague depuis la poitrine, à intervalle fixe.
        if (now >= _nextHeart) {
            // The heartbeat is a fixed 2.2 s cycle. Its strength, 0.35, is just above the 0.3
            // threshold, so it also casts sonar rays.
            _nextHeart = now + 2.2f;
            Emit(pos + Vector3.up, 5f, 0.35f);
        }

        // Les autres : même vague, les pieds suffisent à nous les révéler.
        PlayerRegistry.ForEach(p => {
            if (p == null || p == local || p.IsDead || p.Object == null || !p.Object.IsValid) return;
            // A ghost is created the first time a player is seen and is kept until End, even if
            // that player later dies.
            if (!_ghosts.TryGetValue(p, out var g)) _ghosts[p] = g = NewGhost(p);
            Vector3 at = p.transform.position;
            float d = Vector3.Distance(at, pos);
            float s = Flat(at, g.Last) / Mathf.Max(Time.deltaTime, 0.001f);
            g.Last = at;
            // Other players' waves come only from within 35 m, and not when MovementAction is 1. A
            // heard step raises the silhouette to at least 0.8.
            if (d < 35f && s > 0.6f && p.MovementAction != 1 && now >= g.NextStep) {
                g.NextStep = now + (p.MovementAction == 2 ? 0.33f : 0.5f);
                Emit(at + Vector3.up * 0.3f, p.MovementAction == 2 ? 11f : 7f, 0.6f);
                g.Lit = Mathf.Max(g.Lit, Decay);        // ce pas-là, on l'a entendu : il se relève
            }
            if (d < 30f && p.IsTalking && now >= g.NextVoice) {
                g.NextVoice = now + 0.35f;
                Emit(at + Vector3.up * 1.6f, 12f, 0.7f);
                g.Lit = 1f;
            }
        });
    }

    // ---------------------------------------------------------------- résonance
    // Lancer de rayons à chaque vague assez forte : de 60 à 480 rayons depuis son origine. Chaque
    // impact garde une petite croix qui s'allume quand la vague l'atteint, puis s'éteint lentement.

    Wire _sonar;
    float[] _arrive, _strength;
    int _next;
    bool _sonarDirty;

    void BuildSonar() {
        var lines = new List<Vector3>(SonarCapacity * 4);
        for (int i = 0; i < SonarCapacity * 4; i++) lines.Add(Vector3.zero);
        _sonar = Make(lines);
        // The vertices are rewritten in place without recalculating bounds, so the bounds are set
        // huge once. That way the cross mesh is never frustum-culled wherever its marks end up.
        _sonar.Mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 100_000f);
        _arrive   = new float[SonarCapacity];
        _strength = new float[SonarCapacity];
        _next = 0;
    }

    void Sonar(Pulse p) {
        if (_sonar == null) return;
        // Le joueur lui-même n'est jamais marqué par ses propres rayons.
        var local = PlayerController.Local;
        // The ray count scales with reach at 20 rays per metre and is clamped to 60..480. For
        // example, a pulse with Max 7 casts 140 rays, and one with Max 40 is capped at 480.
        int n = Mathf.Clamp(Mathf.RoundToInt(p.Max * 20f), 60, 480);
        for (int i = 0; i < n; i++) {
            var dir = Random.onUnitSphere;
            // Flattening y before normalising biases rays toward the horizontal, so fewer are
            // spent straight up or down.
            dir.y *= 0.65f;                                   // l'écho part vers l'avant, pas sous les pieds
            if (!Physics.Raycast(p.O, dir.normalized, out var hit, p.Max, ~0, QueryTriggerInteraction.Ignore))
                continue;                                     // rien touché
            if (local != null && hit.collider.transform.IsChildOf(local.transform))
                continue;
            var n2 = hit.normal;
            // The reference axis changes for near-vertical normals because a cross product with a
            // nearly parallel vector would collapse to zero length.
            var right = Vector3.Cross(n2, Mathf.Abs(n2.y) > 0.9f ? Vector3.right : Vector3.up).normalized * Cross;
            var up    = Vector3.Cross(n2, right).normalized * Cross;
            var c     = hit.point + n2 * 0.02f;             // juste au-dessus de la surface
            // The marks form a ring buffer. Once SonarCapacity crosses have been placed, the
            // oldest slot is overwritten, so the mesh never grows and the arrays never reallocate.
            int slot = _next; _next = (_next + 1) % SonarCapacity;
            int v = slot * 4;
            _sonar.V[v]     = c - right; _sonar.V[v + 1] = c + right;
            _sonar.V[v + 2] = c - up;    _sonar.V[v + 3] = c + up;   // la même vague que le monde
            // A mark lights up when the wave front would reach it, not when the ray is cast. For
            // example, a hit 11 m away from a pulse that started at time T lights at T + 11 / 22 =
            // T + 0.5 s.
            _arrive[slot]   = p.Start + hit.distance / WaveSpeed;
            // Far hits are dimmer. At the full ray length a mark keeps 45 % of the pulse strength,
            // and halfway it keeps about 72 %.
            _strength[slot] = p.Strength * Mathf.Lerp(1f, 0.45f, hit.distance / p.Max);
            _sonarDirty = true;
        }
    }

    void LightSonar(float t) {
        if (_sonar == null) return;
        if (_sonarDirty) { _sonar.Mesh.vertices = _sonar.V; _sonarDirty = false; }
        for (int s = 0; s < SonarCapacity; s++) {
            float age = t - _arrive[s];
            // A mark stays dark until its arrival time, then fades as strength × e^(−age/2.4).
            // After 2.4 s it is at about 37 %.
            float sc  = age < 0f || _strength[s] <= 0f ? 0f : _strength[s] * Mathf.Exp(-age / SonarDecay);
            byte v    = (byte)(Mathf.Clamp01(sc) * 255);
            var c     = new Color32((byte)(Tint.r * v), (byte)(Tint.g * v), (byte)(Tint.b * v), v);
            int o = s * 4;                                    // croix entière, même lumière aux quatre bouts
            _sonar.C[o] = _sonar.C[o + 1] = _sonar.C[o + 2] = _sonar.C[o + 3] = c;
        }
        _sonar.Mesh.colors32 = _sonar.C;
    }

    // ---------------------------------------------------------------- monde filaire

    void Scan(Vector3 around) {
        _nextScan = Time.time + 2f;
        _lastScan = around;

        int wrapped = 0;
        foreach (var col in Physics.OverlapSphere(around, Radius, ~0, QueryTriggerInteraction.Collide)) {
            if (col == null) continue;
            if (col is TerrainCollider) continue;             // le sol se trace à part, par patchs
            if (_wires.ContainsKey(col.GetInstanceID())) continue;
            // Joueurs, butin et objets vivent à part.
            if (col.GetComponentInParent<PlayerController>() != null) continue;
            if (col.GetComponentInParent<Loot>() != null) continue;
            if (col.GetComponentInParent<Item>() != null) continue;
            if (col.isTrigger) continue;

            Wire wire = null;
            if (col is MeshCollider mc && mc.sharedMesh != null && mc.sharedMesh.isReadable) {
                wire = FromMesh(mc.sharedMesh, mc.transform, FeatureAngle);
            } else if (col is BoxCollider bc) {
                wire = FromBox(bc.transform, bc.center, bc.size);
            }
            // A null entry is stored for colliders that give no wire, such as unreadable meshes or
            // spheres, so later scans skip them through ContainsKey.
            _wires[col.GetInstanceID()] = wire;       // null : on ne recommence pas le test à chaque tour
            // At most 150 new wires are built per scan to bound the cost of a single frame. The
            // remaining colliders are picked up by later scans, which run every 2 s or after 12 m
            // of movement.
            if (wire != null && ++wrapped > 150) break;
        }

        // Les géométries restées loin de ce rebalayage sont oubliées (et leurs mesh libérées).
        var stale = new List<int>();
        foreach (var kv in _wires)
            if (kv.Value != null && kv.Value.B.SqrDistance(around) > (Radius * 1.5f) * (Radius * 1.5f)) stale.Add(kv.Key);
        foreach (int k in stale) { Kill(_wires[k]); _wires.Remove(k); }

        ScanLoots(around);
        // Le sol bouge avec nous : on re-trace quand on a marché un peu.
        if (Flat(around, _lastTerrain) > 15f) BuildTerrain(around);
    }

    // Butin et objets : du doré sur le même sol nocturne, allumé par la même vague qui les atteint.
    void ScanLoots(Vector3 around) {
        foreach (var loot in FindObjectsOfType<Loot>()) {
            if (loot == null || _loots.ContainsKey(loot)) continue;
            if ((loot.transform.position - around).sqrMagnitude > Radius * Radius) continue;
            var mesh = loot._meshCollider != null ? loot._meshCollider.sharedMesh : null;
            var wire = mesh != null && mesh.isReadable ? FromMesh(mesh, loot._meshCollider.transform, 0f) : null;
            if (wire == null) {
                var r = loot.GetComponentInChildren<Renderer>();     // coffre sans collider lisible : sa boîte
                if (r != null) wire = FromBox(null, r.bounds.center, r.bounds.size);
            }
            if (wire != null) { wire.Tint = Gold; wire.Floor = 0f; }
            _loots[loot] = wire;
        }
        foreach (var item in FindObjectsOfType<Item>()) {
            if (item == null || _items.ContainsKey(item)) continue;
            if ((item.transform.position - around).sqrMagnitude > Radius * Radius) continue;
            var r = item.GetComponentInChildren<Renderer>();
            // The box is built relative to the item's position and the wire is parented to the
            // item, so it follows when the item moves. LightWire then adds the item's current
            // position to the stored bounds and vertices.
            var wire = r != null ? FromBox(null, r.bounds.center - item.transform.position, r.bounds.size) : null;
            if (wire != null) { wire.Go.transform.SetParent(item.transform, false); wire.Tint = Gold; }
            _items[item] = wire;
        }
    }

    // Arêtes vives : celles où deux faces se brisent de plus que l'angle donné, et les bords
    // (une seule face) ; les arêtes plates sont laissées.
    Wire FromMesh(UnityEngine.Mesh mesh, Transform t, float angle) {
        var tris = mesh.triangles;
        if (tris.Length / 3 > MaxTrisPerMesh) return null;   // trop lourd
        var src = mesh.vertices;
        var world = new Vector3[src.Length];
        var m = t.localToWorldMatrix;
        for (int i = 0; i < src.Length; i++) world[i] = m.MultiplyPoint3x4(src[i]);

        // Les coutures données dupliquées par vertex : on soude les sommets proches pour les
        // arêtes, sans toucher à la géométrie dessinée.
        var weld = new Dictionary<Vector3Int, int>();
        var map  = new int[world.Length];
        for (int i = 0; i < world.Length; i++) {
            var p = world[i];
            // Positions are quantised to a 1/50 grid, about 2 cm. Vertices that were split only
            // for UV or normal seams share one key and therefore one edge index.
            var k = new Vector3Int(Mathf.RoundToInt(p.x * 50f), Mathf.RoundToInt(p.y * 50f), Mathf.RoundToInt(p.z * 50f));
            if (!weld.TryGetValue(k, out int w)) weld[k] = w = i;
            map[i] = w;
        }

        // Par arête : la normale de la première face, remise à zéro dès qu'une seconde la rejoint.
        var edges = new Dictionary<long, Vector3>();
        var keep  = new List<long>();
        // When no angle is given, cosMax is 2 and every dot product (at most 1) is below it. Every
        // shared edge is then kept, which draws the full wireframe used for loot.
        float cosMax = angle <= 0f ? 2f : Mathf.Cos(angle * Mathf.Deg2Rad);
        for (int i = 0; i + 2 < tris.Length; i += 3) {
            int a = map[tris[i]], b = map[tris[i + 1]], c = map[tris[i + 2]];
            var n = Vector3.Cross(world[b] - world[a], world[c] - world[a]);
            if (n.sqrMagnitude < 1e-10f) continue;
            n.Normalize();
            Edge(a, b, n, edges, keep, cosMax);
            Edge(b, c, n, edges, keep, cosMax);
            Edge(c, a, n, edges, keep, cosMax);
        }

        var lines = new List<Vector3>();
        var drawn = new HashSet<long>();
        // Sharp edges are drawn first, then single-face border edges, which are the entries still
        // holding a non-zero normal. The drawn set stops an edge from appearing twice, and both
        // loops respect the MaxEdgesPerMesh cap.
        foreach (long k in keep)
            if (drawn.Add(k) && lines.Count < MaxEdgesPerMesh * 2) {
                lines.Add(world[(int)(k >> 32)]);
                lines.Add(world[(int)(k & 0xffffffff)]);
            }
        foreach (var kv in edges)
            if (kv.Value != Vector3.zero && drawn.Add(kv.Key) && lines.Count < MaxEdgesPerMesh * 2) {
                lines.Add(world[(int)(kv.Key >> 32)]);
                lines.Add(world[(int)(kv.Key & 0xffffffff)]);
            }

        if (lines.Count < 2) return null;   // aucune arête retenue
        return Make(lines);
    }

    static void Edge(int a, int b, Vector3 n, Dictionary<long, Vector3> edges, List<long> keep, float cosMax) {
        if (a == b) return;
        // The key packs the smaller index into the high 32 bits and the larger into the low bits.
        // That makes a→b and b→a the same edge, and lets the drawing loops unpack both ends.
        long k = a < b ? ((long)a << 32 | (uint)b) : ((long)b << 32 | (uint)a);
        if (!edges.TryGetValue(k, out var prev)) { edges[k] = n; return; }
        // This is checked only on the second face. A zero entry means the edge has already been
        // paired, so a third face on the same edge never adds it again.
        if (prev != Vector3.zero && Vector3.Dot(prev, n) < cosMax) keep.Add(k);   // arête brisée
        edges[k] = Vector3.zero;                                                  // vue deux fois : plus un bord
    }

    Wire FromBox(Transform t, Vector3 c, Vector3 size) {
        var h = size * 0.5f;
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++) {
            var p = c + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            corners[i] = t != null ? t.TransformPoint(p) : p;
        }
        // Each pair joins two corners whose indices differ in exactly one bit, so these 12 pairs
        // are exactly the 12 edges of the box.
        int[] e = { 0,1, 2,3, 4,5, 6,7, 0,2, 1,3, 4,6, 5,7, 0,4, 1,5, 2,6, 3,7 };
        var lines = new List<Vector3>();
        foreach (int i in e) lines.Add(corners[i]);
        return Make(lines);
    }

    // Le sol : une grille autour du joueur, sur chaque terrain actif.
    void BuildTerrain(Vector3 around) {
        _lastTerrain = around;
        foreach (var w in _terrain) Kill(w);
        _terrain.Clear();

        foreach (var t in Terrain.activeTerrains) {
            if (t == null) continue;
            var lines = new List<Vector3>();
            float r = Radius;
            for (float z = -r; z <= r; z += GridStep) {
                for (float x = -r; x <= r; x += GridStep) {
                    // Only cells within the circle of radius Radius are kept. Each cell adds two
                    // segments from its corner, +x and +z, so neighbouring cells close the
                    // squares.
                    if (x * x + z * z > r * r) continue;
                    // The grid origin is snapped to multiples of GridStep, so rebuilding after a
                    // move lays lines on the same world positions instead of making the grid
                    // slide.
                    var o = new Vector3(Mathf.Round(around.x / GridStep) * GridStep + x,
                                        0, Mathf.Round(around.z / GridStep) * GridStep + z);
                    var p00 = OnTerrain(t, o);
                    var p10 = OnTerrain(t, o + Vector3.right * GridStep);
                    var p01 = OnTerrain(t, o + Vector3.forward * GridStep);
                    lines.Add(p00); lines.Add(p10);
                    lines.Add(p00); lines.Add(p01);
                }
            }
            if (lines.Count >= 2) _terrain.Add(Make(lines));
        }
    }

    static Vector3 OnTerrain(Terrain t, Vector3 p) {
        p.y = t.SampleHeight(p) + t.transform.position.y + 0.04f;   // juste au-dessus du sol
        return p;
    }

    Wire Make(List<Vector3> lines) {
        var go = new GameObject("EchoWire") { layer = _layer };

        // Au-delà de 65000 sommets, les indices passent en 32 bits.
        var mesh = new UnityEngine.Mesh { indexFormat = lines.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
        var v = lines.ToArray();
        mesh.vertices = v;
        var idx = new int[v.Length];
        for (int i = 0; i < idx.Length; i++) idx[i] = i;
        var col = new Color32[v.Length];
        mesh.colors32 = col;
        mesh.SetIndices(idx, MeshTopology.Lines, 0);
        mesh.RecalculateBounds();

        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = _mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;

        return new Wire { Go = go, Mesh = mesh, V = v, Lit = new float[v.Length], C = col, B = mesh.bounds };
    }

    // La vague : chaque sommet s'allume quand la pulse l'atteint, puis décroît seul.
    void Light(Vector3 me) {
        float t = Time.time;
        // This is a frame-rate-independent fade with time constant Decay. At 60 fps each frame
        // keeps e^(−0.0167/0.8) ≈ 0.979 of the light.
        float decay = Mathf.Exp(-Time.deltaTime / Decay);
        // A pulse is dropped once its front has passed Max by more than Band, since Ring can no
        // longer return anything above zero for it.
        _pulses.RemoveAll(p => (t - p.Start) * WaveSpeed > p.Max + Band);

        foreach (var w in _wires.Values) if (w != null && w.Go != null) LightWire(w, t, decay, Vector3.zero);
        foreach (var w in _terrain) if (w != null && w.Go != null) LightWire(w, t, decay, Vector3.zero);

        // Le butin n'est montré que tant qu'il est disponible ; de près, il garde une faible lueur.
        foreach (var kv in _loots) {
            var w = kv.Value;
            if (w == null || w.Go == null) continue;
            // Loot is drawn only while it is valid and Available. Within 6 m it keeps a floor glow
            // that rises linearly to 0.35 at the loot's position.
            bool near = kv.Key != null && kv.Key.Object != null && kv.Key.Object.IsValid && kv.Key.Available;
            w.Go.SetActive(near);
            if (!near) continue;
            w.Floor = Mathf.Clamp01(1f - Vector3.Distance(me, kv.Key.transform.position) / 6f) * 0.35f;
            LightWire(w, t, decay, Vector3.zero);
        }
        foreach (var kv in _items) {
            var w = kv.Value;
            if (w == null || w.Go == null) continue;
            // Items are drawn only while no player owns them.
            bool near = kv.Key != null && kv.Key.Object != null && kv.Key.Object.IsValid && kv.Key.Owner == Fusion.PlayerRef.None;
            w.Go.SetActive(near);
            if (!near) continue;
            w.Floor = Mathf.Clamp01(1f - Vector3.Distance(me, kv.Key.transform.position) / 6f) * 0.35f;
            LightWire(w, t, decay, kv.Key.transform.position);
        }

        // Les impacts des rayons.
        LightSonar(t);
        // Les autres : à l'instant où une vague les atteint, jamais avant. Chaque pulsation les
        // repeint, et ils retombent les uns après les autres en retrouvant l'obscurité.
        foreach (var kv in _ghosts) {
            var g = kv.Value;
            // Dead or destroyed players are hidden but kept in the dictionary. End destroys their
            // objects.
            if (kv.Key == null || kv.Key.IsDead) { if (g.Go != null) g.Go.SetActive(false); continue; }
            g.Lit *= decay;
            var o = kv.Key.transform.position + Vector3.up;
            foreach (var p in _pulses) g.Lit = Mathf.Max(g.Lit, Ring(p, o, t));
            g.Go.SetActive(g.Lit > 0.02f);
            g.Mat.color = new Color(1f, 0.85f, 0.6f, Mathf.Clamp01(g.Lit * 1.2f));
        }
    }

    // Les traits d'un mesh vivent et décroissent ensemble, en un seul SetColors : un mesh intouché
    // et éteint ne coûte rien chaque image. Le plancher garde une lueur minimale.
    void LightWire(Wire w, float t, float decay, Vector3 offset) {
        var bounds = w.B;                              // boite de l'objet dans le monde
        bounds.center += offset;
        bool hit = false;
        foreach (var p in _pulses) {
            float r = (t - p.Start) * WaveSpeed + Band;
            if (bounds.SqrDistance(p.O) <= r * r) { hit = true; break; }
        }
        // The per-vertex loop is skipped only when no pulse front can reach the bounds, nothing is
        // still fading, and there is no floor glow.
        if (!hit && !w.Glowing && w.Floor <= 0f) return;

        bool any = false;
        for (int i = 0; i < w.V.Length; i++) {
            float lit = w.Lit[i] * decay;
            if (hit)
                foreach (var p in _pulses) {
                    float v = Ring(p, w.V[i] + offset, t);
                    if (v > lit) lit = v;
                }
            // Values under 0.01 snap to zero so that Glowing can become false and the early exit
            // above can apply again.
            w.Lit[i] = lit < 0.01f ? 0f : lit;
            if (lit > 0.01f) any = true;
            byte a = (byte)(Mathf.Clamp01(Mathf.Max(lit, w.Floor)) * 255);
            w.C[i] = new Color32((byte)(w.Tint.r * a), (byte)(w.Tint.g * a), (byte)(w.Tint.b * a), a);
        }
        w.Glowing = any;
        w.Mesh.colors32 = w.C;
    }

    static float Ring(Pulse p, Vector3 at, float t) {
        float front = (t - p.Start) * WaveSpeed;
        float d = Vector3.Distance(at, p.O);
        // Points beyond the pulse's reach never light, even while the band would still cover them.
        if (d > p.Max) return 0f;
        // This is a triangular profile 2 × Band wide around the front. For example, with a front
        // at 11 m and a vertex at 12 m, band = 1 − 1/2.2 ≈ 0.55. With Max 20 it is then scaled by
        // √(1 − 11/20) ≈ 0.67.
        float band = 1f - Mathf.Abs(d - front) / Band;
        if (band <= 0f) return 0f;
        return p.Strength * band * Mathf.Sqrt(Mathf.Clamp01(1f - front / p.Max));   // affaiblie avec la distance parcourue
    }

    // ---------------------------------------------------------------- les autres

    sealed class Ghost {
        public GameObject Go;
        public Mesh Mesh;
        public Material Mat;
        public float Lit;
        public Vector3 Last;
        public float NextStep, NextVoice;
    }

    Ghost NewGhost(PlayerController p) {
        var lines = new List<Vector3>();
        void Ring(float y, float r) {
            for (int i = 0; i < 16; i++) {
                float a = i / 16f * Mathf.PI * 2f, b = (i + 1) / 16f * Mathf.PI * 2f;
                lines.Add(new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r));
                lines.Add(new Vector3(Mathf.Cos(b) * r, y, Mathf.Sin(b) * r));
            }
        }
        Ring(0.05f, 0.30f); Ring(0.55f, 0.32f); Ring(1.05f, 0.36f); Ring(1.4f, 0.30f);
        Ring(1.72f, 0.18f); Ring(1.92f, 0.12f);                          // tête
        for (int i = 0; i < 6; i++) {                                    // des montants verticaux
            float a = i / 6f * Mathf.PI * 2f;
            lines.Add(new Vector3(Mathf.Cos(a) * 0.3f, 0.05f, Mathf.Sin(a) * 0.3f));
            lines.Add(new Vector3(Mathf.Cos(a) * 0.3f, 1.4f, Mathf.Sin(a) * 0.3f));
        }

        var go = new GameObject("EchoGhost") { layer = _layer };
        go.transform.SetParent(p.transform, false);

        var mesh = new Mesh();
        mesh.vertices = lines.ToArray();
        var idx = new int[lines.Count];
        for (int i = 0; i < idx.Length; i++) idx[i] = i;
        mesh.SetIndices(idx, MeshTopology.Lines, 0);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;

        // Each ghost gets its own material copy so that its alpha can fade independently. Kill
        // destroys that copy.
        var mat = new Material(_mat) { color = new Color(1f, 0.85f, 0.6f, 0f) };
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        go.SetActive(false);
        return new Ghost { Go = go, Mesh = mesh, Mat = mat, Last = p.transform.position };
    }

    static void Kill(Wire w) {
        if (w == null) return;
        if (w.Go != null) Destroy(w.Go);
        if (w.Mesh != null) Destroy(w.Mesh);
    }

    static void Kill(Ghost g) {
        if (g == null) return;
        if (g.Go != null) Destroy(g.Go);
        if (g.Mesh != null) Destroy(g.Mesh);
        if (g.Mat != null) Destroy(g.Mat);
    }

    static float Flat(Vector3 a, Vector3 b) { a.y = 0f; b.y = 0f; return Vector3.Distance(a, b); }
}
