/*
 * Places a chest prefab at each map placement, keeps every chest's lid, sound and loot visuals in
 * step with the synchronized ChestState, and turns the local player's aim and button presses into
 * requests sent through Plugin.Request. Update drives everything: about once per second
 * EnsureBuilt rebuilds the chests if the scene, the placement count or the enabled flag changed,
 * or if a chest root vanished. Every frame, Animate then reads the state for each chest, and
 * LocalInput asks AimOf which action applies. Index i means the same chest in List, in
 * ChestPlacements.All and in the state words. A loot value stored in the state is an index into
 * Kinds, which is sorted by key so that clients seeing the same loot get the same order.
 */
using System;

using System.Collections;

using System.Collections.Generic;

using System.Linq;

using LycansMods.Shared;

using Managers;

using UnityEngine;

using UnityEngine.SceneManagement;



namespace LycansMod.Chests;



/// <summary>Les coffres : posés aux emplacements de la carte, animés d'après l'état synchronisé, ouverts ou piégés au maintien, vidés ou fermés au clic.</summary>

internal sealed class Chests : MonoBehaviour

{

  private const string BundleName = "chest_01";



  /// <summary>Portée d'ouverture (avant que la bubble d'action n'apparaisse).</summary>

  internal const float Reach = 3f;



  private static GameObject _prefab;

  /// <summary>
  /// Set before the first load attempt, so a missing bundle is neither retried nor warned about
  /// twice.
  /// </summary>
  private static bool _prefabTried;

  /// <summary>
  /// This field and the two below record what EnsureBuilt last built against. A count of -1 can
  /// never match a placement count, so it forces a rebuild.
  /// </summary>
  private static string _scene;

  private static bool _builtEnabled;

  private static int _builtCount = -1;

  /// <summary>
  /// Set in Awake. Boom needs it to run the fade coroutine.
  /// </summary>
  internal static Chests Instance;

  /// <summary>
  /// Entry i belongs to placement i and to state word i.
  /// </summary>
  private static readonly List<Chest> List = new();

  /// <summary>
  /// One URP copy per bundle material, shared by every chest and kept across rebuilds.
  /// </summary>
  private static readonly Dictionary<Material, Material> Converted = new();

  /// <summary>
  /// Unscaled time, so the once-per-second rebuild check still runs when the time scale is zero.
  /// </summary>
  private float _nextCheck;



  /// <summary>Tous les loots qui existent dans la scène, relevés depuis les loots eux-mêmes (une seule fois par scène).</summary>

  internal static readonly List<LootKind> Kinds = new();

  private static string _kindsScene;



  /// <summary>
  /// Trapping needs a living non-wolf holding a SmokeItem with the Saboteur role.
  /// </summary>
  internal static bool CanTrap(PlayerController p)

  {

    return p != null && !p.IsDead && !p.IsWolf && p.Item is SmokeItem && ExtendedRoles.Has(p, ExtendedRole.Saboteur);

  }



  /// <summary>
  /// Returns early only when the scene is unchanged and something was found, so an empty scan is
  /// retried on the next call.
  /// </summary>
  internal static void ScanKinds()

  {

    string world = SceneManager.GetActiveScene().name;

    if (world == _kindsScene && Kinds.Count > 0) return;

    _kindsScene = world;

    Kinds.Clear();



    // On dédoublonne par (map, rareté, mesh). Le mesh vient du MeshCollider du Loot, sinon de son MeshFilter ;

    // la taille, c'est l'échelle monde du loot.

    var found = new Dictionary<string, LootKind>();

    foreach (Loot loot in FindObjectsOfType<Loot>(true))

    {

      MeshCollider mc = loot.GetComponent<MeshCollider>();

      MeshFilter mf = loot.GetComponent<MeshFilter>();

      // The collider mesh is preferred. The MeshFilter mesh is used only when the collider has
      // none.
      Mesh mesh = mc != null && mc.sharedMesh != null ? mc.sharedMesh : mf != null ? mf.sharedMesh : null;

      Renderer ren = loot.GetComponent<Renderer>();

      if (mesh == null || ren == null || mesh.name.StartsWith("Combined Mesh")) continue; // fusionné = illisible

      string key = loot.GetMapID() + "|" + loot.rarity + "|" + mesh.name;

      // The first loot found for a key supplies the mesh, material, scale and values.
      if (found.ContainsKey(key)) continue;

      found[key] = new LootKind

      {

        Key = key,

        Mesh = mesh,

        Material = ren.sharedMaterial,

        Scale = loot.transform.lossyScale,

        Color = loot.RarityColor,

        Rarity = loot.rarity,

        Score = loot.ScoreValue,

        Hunger = loot.HungerValue,

        Map = loot.GetMapID(),

        Source = loot,

      };

    }

    // The cap of 250 keeps every index within the 8 state bits: index 249 is stored as 250, and
    // 255 is the largest value that fits.
    Kinds.AddRange(found.Values.OrderBy(k => k.Key, StringComparer.Ordinal).Take(250));

    Log.Info("[Chests] " + Kinds.Count + " sorte(s) de loot pour les coffres.");

  }



  internal static int Count => List.Count;

  internal static Transform RootOf(int i) => i >= 0 && i < List.Count && List[i].Root != null ? List[i].Root.transform : null;

  internal static Transform LidOf(int i) => i >= 0 && i < List.Count ? List[i].Lid : null;

  /// <summary>
  /// Reads the placement rather than the built chest, so it works before and during a rebuild.
  /// </summary>
  internal static Vector3 Position(int i) => i >= 0 && i < ChestPlacements.All.Count ? ChestPlacements.All[i].position : Vector3.zero;

  internal static Vector3 SlotPosition(int i, int slot)

  {

    // Without a slot transform, the point 0.6 above the placement is used instead.
    return  i >= 0 && i < List.Count && List[i].Slots[slot] != null ? List[i].Slots[slot].position : Position(i) + Vector3.up * 0.6f;

  }



  private void Awake() => Instance = this;



  /// <summary>Le prefab, chargé une seule fois — et son échec n'est signalé qu'une fois.</summary>

  internal static GameObject LoadPrefab()

  {

    if (!_prefabTried)

    {

      _prefabTried = true;

      _prefab = ModAssets.FirstPrefab(typeof(Chests).Assembly, BundleName);

      if (_prefab == null) Log.Warning("[Chests] Bundle « " + BundleName + " » introuvable ou illisible (Assets/Bundles) : pas de coffres.");

    }

    return _prefab;

  }



  /// <summary>
  /// Resetting the count to -1 makes the next EnsureBuilt build again. Loot visuals are children of
  /// the roots, so they are destroyed with them.
  /// </summary>
  internal static void Rebuild()

  {

    foreach (Chest c in List)

      if (c.Root != null) Destroy(c.Root);

    List.Clear();

    _builtCount = -1;

  }



  private static void EnsureBuilt()

  {

    string world = SceneManager.GetActiveScene().name;

    // When the mod is off or there is no GameManager, the rebuild below only tears the chests
    // down.
    bool on = GameManager.Instance != null && Plugin.Enabled;

    // Bâti complet = un coffre vivant PAR emplacement ; un coffre peut disparaître si quelqu'un casse la hiérarchie.

    if (world == _scene && _builtCount == ChestPlacements.All.Count && on == _builtEnabled &&

        List.All(c => c.Root != null)) return;
    // Everything is torn down before the new snapshot is recorded, so a failed build is not
    // retried until one of the snapshot values changes.
    Rebuild();
    _scene = world;
    _builtCount = ChestPlacements.All.Count;
    _builtEnabled = on;
    if (!on) return;

    LoadPrefab();
    // Les loots, quand la scène en a : c'est le jeu qui indique ce qu'on peut trouver, et ça donne l'échelle juste tout
    // de suite.
    ScanKinds();
    if (_prefab == null) return;

    // The state holds 32 words, so extra placements get no chest. The count stored above still
    // matches, which avoids rebuilding every second.
    for (int i = 0; i < ChestPlacements.All.Count && i < ChestState.MaxChests; i++)
    {
      ChestSpot spot = ChestPlacements.All[i];
      Chest c = new()
      {
        Root = Instantiate(_prefab, spot.position, spot.Rotation)
      };
      c.Root.name = "LycansChest_" + (i + 1);
      // Chests survive scene loads. A new scene name still triggers a rebuild through the snapshot
      // check.
      DontDestroyOnLoad(c.Root);
      // AimOf reads this index back from the hit collider.
      c.Root.AddComponent<ChestTag>().Index = i;
      ToGameShader(c.Root);                     // les matériaux du bundle sont en Built-in : rose hors du jeu (URP)
      AddAimBox(c.Root);                        // le visé doit monter sur l'élément, pas valser quand il s'ouvre

      foreach (Transform t in c.Root.GetComponentsInChildren<Transform>(true))
        if (t.name == "Lid") c.Lid = t;
        else if ((t.name == "Location Loot A")) c.Slots[0] = t;
        else if ((t.name == "Location Loot B")) c.Slots[1] = t;
      // The lid rotation at build time is the closed pose that Animate rotates from.
      if (c.Lid != null) c.LidClosed = c.Lid.localRotation;

      List.Add(c);
    }
    // Only the first chest is checked for a missing lid.
    Log.Info("[Chests] " + List.Count + " coffre(s) posé(s)" + (List.Count > 0 && List[0].Lid == null ? " (couvercle « Lid » introuvable !)" : "") + ".");
  }

  /// <summary>Boîte d'aim du coffre entier (couvercle compris) : ouvrir n'élargit pas la zone visée.</summary>
  private static void AddAimBox(GameObject root)

  {

    // Builds one bounding box in root space from the corners of every mesh, taken at build time
    // while the lid is closed.
    Bounds b = new(Vector3.zero, Vector3.zero);

    bool any = false;

    foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))

    {

      if (mf.sharedMesh == null) continue;

      Bounds bb = mf.sharedMesh.bounds;

      for (int k = 0; k < 8; k++)

      {

        // Each bit of k picks a sign per axis. For example, k = 5 gives the corner at +x, -y, +z.
        Vector3 corner = bb.center + Vector3.Scale(bb.extents, new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));

        Vector3 local = root.transform.InverseTransformPoint(mf.transform.TransformPoint(corner));

        if (!any) { b = new Bounds(local, Vector3.zero); any = true; }

        else b.Encapsulate(local);

      }

    }
    // With no mesh, no aim box is added, and the chest can only be hit through its own colliders.
    if (!any) return;
    GameObject anchor = new("ChestAim");
    anchor.transform.SetParent(root.transform, false);
    var col = anchor.AddComponent<BoxCollider>();
    col.isTrigger = true;                       // trigger : ne bloque rien, seulement visé
    col.center = b.center;
    // The 0.1 padding adds 0.05 on each side.
    col.size = b.size + Vector3.one * 0.1f;
  }


  /// <summary>Remplace chaque matériau du bundle par du URP Lit, conservé texture et couleurs.</summary>

  private static void ToGameShader(GameObject root)

  {

    // Each bundle material is swapped for a URP Lit copy that keeps the main texture and colour.
    Shader urp = Shader.Find("Universal Render Pipeline/Lit");

    if (urp == null) return; // hors jeu, pas de remplacement





    foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))

    {

      Material[] mats = r.sharedMaterials;

      for (int i = 0; i < mats.Length; i++)

      {

        Material m = mats[i];

        // Materials that already use URP Lit are left as they are.
        if (m == null || m.shader == urp) continue;

        if (!Converted.TryGetValue(m, out Material nm))

        {

          nm = new Material(urp) { name = m.name + " (URP)" };
          Texture tex = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
          if (tex != null) nm.SetTexture("_BaseMap", tex);


          if (m.HasProperty("_Color")) nm.SetColor("_BaseColor", m.GetColor("_Color"));

          // Smoothness is a fixed value, because the source material's value is not read.
          nm.SetFloat("_Smoothness", 0.15f);

          Converted[m] = nm;

          Log.Info("[Chests] Matériau « " + m.name + " » (" + m.shader.name + ") → URP Lit" + (tex != null ? ", texture " + tex.name : "") + ".");

        }

        mats[i] = nm;

      }

      // The sharedMaterials getter returns a copy, so the edited array must be assigned back.
      r.sharedMaterials = mats;

    }
  }



  /// <summary>
  /// The order matters: build first, then animate from the state, then handle input against the
  /// phases that were just updated.
  /// </summary>
  private void Update()

  {

    if (Time.unscaledTime >= _nextCheck)

    {

      _nextCheck = Time.unscaledTime + 1f;

      EnsureBuilt();

    }



    ChestState state = Plugin.State;

    // While the network object is invalid, Animate gets null and shows every chest closed and
    // empty.
    bool synced = state != null && state.Object != null && state.Object.IsValid;

    for (int i = 0; i < List.Count; i++) Animate(List[i], i, synced ? state : null);



    LocalInput();

  }





  private static void Animate(Chest chest, int i, ChestState state)

  {

    if (chest.Root == null) return;

    bool open = state != null && state.IsOpen(i);

    // WasOpen changes only while synced. The first change seen for a chest only sets Started, so
    // it stays silent. Later changes play a sound during Play.
    if (state != null && open != chest.WasOpen)

    {

      chest.WasOpen = open;

      // Pas de son au premier chargement (l'état déjà ouvert venant du serveur).

      if (chest.Started && GameManager.State.Current == GameState.EGameState.Play)
        AudioManager.PlayPosition(open ? "DOOR_OPEN" : "DOOR_CLOSE", chest.Root.transform.position, AudioManager.MixerTarget.SFX, 20f, 0.2f);
      chest.Started = true;

    }



    float prev = chest.Progress;

    // Progress moves 1/OpenSeconds per second. For example, with OpenSeconds = 0.5, one 0.02 s
    // frame adds 0.04.
    chest.Progress = Mathf.MoveTowards(chest.Progress, open ? 1f : 0f, Time.deltaTime / Plugin.OpenSeconds);

    // Direction comes from comparing against the previous value. A mid-way value that did not move
    // counts as Closing.
    chest.Phase = chest.Progress >= 1f ? Phase.Open : chest.Progress <= 0f ? Phase.Closed : chest.Progress > prev ? Phase.Opening : Phase.Closing;



    if (chest.Lid != null)

    {

      // SmoothStep eases the lid at both ends of the swing.
      chest.Lid.localRotation = chest.LidClosed * Quaternion.Euler(Plugin.LidAngle * Mathf.SmoothStep(0f, 1f, chest.Progress));

    }



    for (int slot = 0; slot < ChestState.Slots; slot++)

    {

      int kind = state != null ? state.Loot(i, slot) : -1;

      // Shown starts at -2, so the first frame always calls ShowLoot, even for an empty slot.
      if (chest.Shown[slot] == kind) continue;

      int old = chest.Shown[slot];
      chest.Shown[slot] = kind;
      ShowLoot(chest, slot, kind);
      // An index outside Kinds shows nothing and logs nothing. The empty log only appears after a
      // real loot was shown.
      if (kind >= 0 && kind < Kinds.Count)
        Log.Info("[Chests] Coffre #" + (i + 1) + " emplacement " + (slot == 0 ? "A" : "B") + " : " + Kinds[kind].Mesh.name + " (" + RarityName(Kinds[kind].Rarity) + ", récolte " + Kinds[kind].Score + ", nourriture " + Kinds[kind].Hunger + ").");
      else if (old >= 0) Log.Info("[Chests] Coffre #" + (i + 1) + " emplacement " + (slot == 0 ? "A" : "B") + " : vide.");
    }
  }



  /// <summary>
  /// Any value other than 0, 1 or 2, negatives included, is called legendary.
  /// </summary>
  internal static string RarityName(int rarity) => rarity == 2 ? "rare" : rarity == 1 ? "peu commun" : rarity == 0 ? "commun" : "légendaire";

  /// <summary>Instancie un loot sur son emplacement, avec une copie de son matériau rehaussée de la couleur de rareté.</summary>

  private static void ShowLoot(Chest chest, int slot, int kind)

  {

    // The material is destroyed with the visual, because it is the private copy made below.
    if (chest.Visuals[slot] != null)

    {

      MeshRenderer old = chest.Visuals[slot].GetComponent<MeshRenderer>();

      if (old != null && old.sharedMaterial != null) Destroy(old.sharedMaterial);

      Destroy(chest.Visuals[slot]);

    }

    chest.Visuals[slot] = null;



    Transform slotT = chest.Slots[slot];

    // An empty slot, an unknown kind or a missing slot transform leaves the slot bare.
    if (kind < 0 || kind >= Kinds.Count || slotT == null) return;

    LootKind k = Kinds[kind];



    GameObject v = new("ChestLoot");

    v.transform.SetParent(slotT, false);

    // Rapport des deux échelles → la taille monde du loot d'origine, quelle que soit l'échelle de l'emplacement.

    Vector3 ls = slotT.lossyScale;

    // For example, a loot of world scale 0.5 on a slot of lossy scale 2 gets local scale 0.25,
    // which is 0.5 in the world. The 0.0001 floor prevents division by zero.
    v.transform.localScale = new Vector3(k.Scale.x / Mathf.Max(0.0001f, ls.x), k.Scale.y / Mathf.Max(0.0001f, ls.y), k.Scale.z / Mathf.Max(0.0001f, ls.z));

    v.AddComponent<MeshFilter>().sharedMesh = k.Mesh;

    MeshRenderer mr = v.AddComponent<MeshRenderer>();

    // The material is copied so that the emission does not change the loot's own shared material.
    Material m = new(k.Material);

    m.EnableKeyword("_EMISSION");

    m.SetColor("_EmissionColor", k.Color * 0.6f); // la couleur de rareté, le vrai indice visuel du jeu
    mr.sharedMaterial = m;
    chest.Visuals[slot] = v;
  }

  /// <summary>
  /// Returns the action the local player can take and writes the chest index and slot it applies
  /// to. Both stay -1 when the result is None.
  /// </summary>
  internal static Aim AimOf(PlayerController p, out int chest, out int slot)

  {

    chest = -1; slot = -1;

    ChestState state = Plugin.State;

    if (p == null || p != PlayerController.Local || p.IsDead || p.IsWolf || !Plugin.Enabled || state == null || state.Object == null || !state.Object.IsValid || GameManager.State.Current != GameState.EGameState.Play) return Aim.None;

    Camera cam = p.LocalCameraHandler != null && p.LocalCameraHandler.LocalCamera != null ? p.LocalCameraHandler.LocalCamera : Camera.main;

    if (cam == null) return Aim.None;

    // The ray starts at the camera and is cast up to 4.5 units. Reach is then checked separately,
    // from the player's body to the placement.
    Ray aim = new(cam.transform.position, cam.transform.forward);

    // Un coffre c'est un gros meuble : on prend le plus PROCHE le long du visé. Sinon, dans un coin (deux murs = deux coffres),

    // on n'ouvre jamais le bon.
    foreach (RaycastHit hit in Physics.RaycastAll(aim, 4.5f, ~0, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
    {
      // The player's own colliders are skipped because the ray starts inside them.
      if (hit.collider.GetComponentInParent<PlayerController>() != null) continue; // sur soi-même
      ChestTag tag = hit.collider.GetComponentInParent<ChestTag>();
      // A trigger that belongs to no chest is passed through. A solid object blocks the aim.
      if (tag == null) { if (hit.collider.isTrigger) continue; return Aim.None; }
      if (tag.Index >= List.Count || Vector3.Distance(p.transform.position, Position(tag.Index)) > Reach) return Aim.None;

      chest = tag.Index;

      Phase ph = List[chest].Phase;

      // Nothing can be done while the lid is moving.
      if (ph == Phase.Opening || ph == Phase.Closing) return Aim.None;

      // A closed chest offers trapping instead of opening when the player can trap it and it is
      // not trapped yet.
      if (!state.IsOpen(chest)) return ph == Phase.Closed ? (CanTrap(p) && !state.Trapped(chest) ? Aim.TrapChest : Aim.OpenChest) : Aim.None;

      // The state is open but the lid is still catching up.
      if (ph != Phase.Open) return Aim.None;

      // Sur l'emplacement visé, s'il y en a un ; sinon le coffre reste la cible (un coffre vide aussi se ferme).

      float best = 0.45f;

      for (int s = 0; s < ChestState.Slots; s++)

      {

        // The distance is the slot's perpendicular distance from the ray, because the camera
        // forward is a unit vector. A filled slot 0.3 off the ray beats the 0.45 limit.
        if (state.Loot(chest, s) < 0) continue;

        Vector3 pos = SlotPosition(chest, s);

        float d = Vector3.Cross(aim.direction, pos - aim.origin).magnitude;

        if (d < best) { best = d; slot = s; }

      }

      // When no slot is close enough, an open chest is closed, even if it still holds loot.
      return slot >= 0 ? Aim.Take : Aim.CloseChest;
    }
    return Aim.None;

  }



  /// <summary>Ouvrir se fait au maintien, fermer au clic : sinon on trie en passant dans le même geste.</summary>

  private int _holdChest = -1;

  /// <summary>
  /// This flag and the start time below describe the hold in progress. _waitRelease then blocks
  /// further holds and clicks until the button is released.
  /// </summary>
  private bool _holdTrap;

  private float _holdStart;

  private bool _waitRelease;



  private void LocalInput()

  {

    PlayerController p = PlayerController.Local;

    InputManager im = InputManager.Instance;

    if (p == null || im == null || p.Object == null || !p.Object.IsValid) return;

    // Release is checked before the aim, so a single frame without the button clears the block.
    if (!im.PrimaryInteractHeld) _waitRelease = false; // relâcher ferme la parenthèse
    Aim a = AimOf(p, out int chest, out int slot);

    if (a == Aim.OpenChest || a == Aim.TrapChest)

    {

      if (im.PrimaryInteractHeld && !_waitRelease)

      {

        // A new target or a switch between opening and trapping restarts the hold timer.
        if (_holdChest != chest || _holdTrap != (a == Aim.TrapChest)) { _holdChest = chest; _holdTrap = a == Aim.TrapChest; _holdStart = Time.time; }



        if (Time.time - _holdStart >= Plugin.HoldSeconds)

        {

          // Setting _holdChest to -1 also hides the hold bar drawn in LateUpdate.
          _waitRelease = true; _holdChest = -1;

          Plugin.Request(_holdTrap ? "chest.trap" : "chest.open", p, chest);

        }
        // While holding on a closed chest, the click branch below is skipped.
        return;

      }

    }

    // Losing the aim or releasing the button cancels the hold without sending anything.
    _holdChest = -1;

    if (!im.PrimaryInteractJustPressed || _waitRelease) return;



    // The slot is packed into the argument. For example, chest 12, slot 1 becomes 121. This works
    // because there are only two slots.
    if (a == Aim.Take) Plugin.Request("chest.take", p, chest * 10 + slot);

    else if (a == Aim.CloseChest) Plugin.Request("chest.close", p, chest);

  }



  /// <summary>La barre de maintien de l'ouverture ou du piégeage.</summary>

  private void LateUpdate()

  {

    // The hint is refreshed every frame, even when no hold is in progress.
    Plugin.UpdateHint();

    if (_holdChest < 0) return;

    // The fill ratio runs from 0 to 1. For example, with HoldSeconds = 2, a hold of 0.5 s gives
    // 0.25.
    float r = Mathf.Clamp01((Time.time - _holdStart) / Plugin.HoldSeconds);

    // Purple marks a trap in progress and amber an opening.
    AbilityHud.Show("C", Translations.Text("Coffre", "Chest"), _holdTrap ? Translations.Text("Piégeage en cours…", "Rigging in progress…") : Translations.Text("Ouverture en cours…", "Opening in progress…"), _holdTrap ? new Color(0.65f, 0.35f, 0.8f) : new Color(0.85f, 0.65f, 0.3f), r, null, AbilityHud.Placement.BelowAction);

  }



  /// <summary>Le coffre visé (cône de 15°, à moins de 60 m), sans condition d'état ni d'armement.</summary>

  internal static int Looked()

  {

    PlayerController p = PlayerController.Local;

    Camera cam = p != null && p.LocalCameraHandler != null && p.LocalCameraHandler.LocalCamera != null ? p.LocalCameraHandler.LocalCamera : Camera.main;

    if (cam == null) return -1;



    int best = -1;

    float bestAngle = 15f;

    for (int i = 0; i < List.Count; i++)

    {

      // Aims 0.4 above the placement, roughly at the middle of the chest.
      Vector3 d = Position(i) + Vector3.up * 0.4f - cam.transform.position;

      float angle = Vector3.Angle(cam.transform.forward, d);

      // The smallest angle under 15° wins. On a tie the lower index is kept.
      if (d.magnitude < 60f && angle < bestAngle) { bestAngle = angle; best = i; }

    }

    return best;

  }



  /// <summary>Choc visuel + son à l'emplacement d'un coffre.</summary>

  internal static void Boom(int chest)

  {

    // A light, a particle burst and two sounds are played half a unit above the placement.
    Vector3 at = Position(chest) + Vector3.up * 0.5f;

    AudioManager.PlayPosition("LOCK_BREAK", at, AudioManager.MixerTarget.SFX, 40f, 1f);

    AudioManager.PlayPosition("DOOR_HIT_1", at, AudioManager.MixerTarget.SFX, 40f, 1f);



    GameObject root = new("ChestExplosion");

    root.transform.position = at;

    Light light = root.AddComponent<Light>();

    light.type = LightType.Point;

    light.color = new Color(1f, 0.6f, 0.25f);

    light.range = 9f;

    light.intensity = 8f;



    ParticleSystem ps = root.AddComponent<ParticleSystem>();

    var main = ps.main;

    main.duration = 0.4f;

    main.loop = false;

    main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.9f);

    main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 9f);

    main.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.5f);

    main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.85f, 0.3f), new Color(1f, 0.35f, 0.1f));

    main.gravityModifier = 0.8f;

    main.simulationSpace = ParticleSystemSimulationSpace.World;



    ParticleSystem.EmissionModule em = ps.emission;

    em.rateOverTime = 0f;

    // A single burst of 60 particles at start, with no continuous emission.
    em.SetBursts(new[] { new ParticleSystem.Burst(0f, 60) });



    ParticleSystem.ShapeModule shape = ps.shape;

    shape.shapeType = ParticleSystemShapeType.Sphere;

    shape.radius = 0.3f;



    var col = ps.colorOverLifetime;

    col.enabled = true;

    Gradient g = new();

    // Particles go from orange to a dark brown while fading to transparent.
    g.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.8f, 0.3f), 0f), new GradientColorKey(new Color(0.25f, 0.2f, 0.18f), 1f) },

              new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });

    col.color = g;



    // When the URP particle shader is missing, a sprite shader is used instead.
    Material mat = new(Shader.Find("Universal Render Pipeline/Particles/Unlit") ?? Shader.Find("Sprites/Default")) { color = Color.white };

    ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;

    ps.Play();

    // Without an Instance the light never fades and the object is never destroyed.
    Instance?.StartCoroutine(FadeLight(light, root));

  }



  /// <summary>
  /// The light fades from 8 to 0 over 0.5 s and is then turned off. The root is destroyed 1.5 s
  /// later, after the longest particle lifetime of 0.9 s has passed.
  /// </summary>
  private static IEnumerator FadeLight(Light light, GameObject root)

  {

    for (float t = 0f; t < 0.5f; t += Time.deltaTime)

    {

      if (light != null) light.intensity = Mathf.Lerp(8f, 0f, t / 0.5f);

      yield return null;

    }

    if (light != null) light.enabled = false;

    yield return new WaitForSeconds(1.5f);

    if (root != null) Destroy(root);

  }



  /// <summary>
  /// An index out of range reads as Closed.
  /// </summary>
  internal static Phase PhaseOf(int i) => i >= 0 && i < List.Count ? List[i].Phase : Phase.Closed;



  /// <summary>
  /// Client-side view of one chest: scene objects, lid animation and the loot currently displayed.
  /// </summary>
  private sealed class Chest

  {

    public GameObject Root;

    public Transform Lid;

    public Quaternion LidClosed;

    public readonly Transform[] Slots = new Transform[ChestState.Slots];

    public readonly GameObject[] Visuals = new GameObject[ChestState.Slots];

    public readonly int[] Shown = { -2, -2 }; // -2 = jamais affiché

    /// <summary>
    /// Progress runs from 0 (closed) to 1 (open) and drives both the lid and the Phase.
    /// </summary>
    public float Progress;

    public bool WasOpen;

    public bool Started;

    public Phase Phase = Phase.Closed;

  }



  /// <summary>
  /// One kind of loot per distinct map, rarity and mesh key. Its position in Kinds is the number
  /// stored in the state.
  /// </summary>
  internal sealed class LootKind

  {

    public string Key;

    public Mesh Mesh;

    public Material Material;

    public Vector3 Scale;

    public Color Color;

    public int Rarity;

    public int Score;

    public int Hunger;

    public int Map;

    public Loot Source;

  }



  internal enum Aim { None, OpenChest, Take, CloseChest, TrapChest }

  /// <summary>
  /// Opening and Closing block every action in AimOf until the lid stops.
  /// </summary>
  internal enum Phase { Closed, Opening, Open, Closing }

}
