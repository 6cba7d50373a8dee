/*
 * Finds the map's portals and campfires, works out which saboteur action the local player may
 * start, runs a hold-the-key gesture for it, and shows the shared sabotage state in the world.
 * Scan caches the portals sorted by x then z, and groups particle systems into fires sorted the
 * same way. Those list positions are the indices passed to the state's PortalLevel, Armed and
 * FireOut and to Plugin.RequestAction. Each frame Update refreshes the looks at most every 0.25 s,
 * animates the glow, then times the key hold and sends one request per press. Cracks are drawn
 * either as an offset copy of a bundled arch mesh with generated wear and glow textures, or as
 * quad decals placed by raycasts. RestoreLooks and Forget destroy what was added and give the
 * fires back their saved particle settings.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using Fusion;
using LycansMods.Shared;
using Managers;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = System.Random;

namespace LycansMod.Saboteur
{
    /// <summary>Les deux actions du saboteur et ce qui se passe côté monde.</summary>
    internal sealed class Sabotage : MonoBehaviour
    {
        /// <summary>
        /// Actions the hold gesture can run. None means nothing is held or targeted. Trigger is the
        /// only kind that has no portal or fire index.
        /// </summary>
        internal enum Kind
        {
            None = 0,
            Portal,
            Fire,
            Relight,
            Trigger,
        }

        /// <summary>
        /// Highest crack level of a portal. It is also the last valid index of DecalsPerLevel and
        /// of the four-slot level arrays, whose slot 0 stays unused.
        /// </summary>
        internal const int MaxLevel = 3;
        /// <summary>
        /// Besides its name, this is also the radius FindFires uses to merge nearby particle
        /// systems into one fire.
        /// </summary>
        internal const float PortalReach = 3f;
        /// <summary>
        /// Horizontal distance under which TargetHere offers a fire. CanDo accepts up to 3.8, which
        /// leaves some margin.
        /// </summary>
        internal const float FireReach = 2.8f;
        /// <summary>
        /// Length of the view ray TargetHere uses to pick a portal.
        /// </summary>
        internal const float AimReach = 4f;
        /// <summary>
        /// CanDo measures horizontal distance to the portal's origin rather than along the view
        /// ray, so it allows more than AimReach.
        /// </summary>
        internal const float ServerPortalReach = 6f;
        /// <summary>
        /// Seconds the key must be held for Portal, Fire and Relight.
        /// </summary>
        private const float HoldSeconds = 3f;
        /// <summary>
        /// Shorter hold for Trigger. LookedPortal also reuses this value as a height offset.
        /// </summary>
        private const float TriggerSeconds = 1.5f;

        /// <summary>
        /// Set in Awake. The static members below do not depend on it.
        /// </summary>
        internal static Sabotage Instance;

        /// <summary>
        /// The order of this list defines every portal index. It is rebuilt only by Scan and
        /// cleared by Forget.
        /// </summary>
        private static readonly System.Collections.Generic.List<Portal> PortalList = new System.Collections.Generic.List<Portal>();
        /// <summary>
        /// Fire index i in this list matches state.FireOut(i). The list is capped at
        /// SaboteurState.MaxFires.
        /// </summary>
        private static readonly System.Collections.Generic.List<Fire> FireList = new System.Collections.Generic.List<Fire>();
        /// <summary>
        /// One look per portal, in the same order as PortalList.
        /// </summary>
        private static readonly System.Collections.Generic.List<PortalLook> Looks = new System.Collections.Generic.List<PortalLook>();
        /// <summary>
        /// A particle system counts as a fire when the lowered names of itself, its parent and its
        /// grandparent contain one of these words and none of NotFireWords. For example,
        /// "fireplace" contains "fire" but is rejected.
        /// </summary>
        private static readonly string[] FireWords = { "campfire", "camp_fire", "camp fire", "bonfire", "feu", "fire", "flame" };
        private static readonly string[] NotFireWords = { "fireplace", "chimney", "torch", "lantern", "lamp", "firefl", "portal", "candle" };
        /// <summary>
        /// Decals shown per crack level, indexed 0..MaxLevel. The last entry, 26, is also how many
        /// decals BuildDecals tries to prepare.
        /// </summary>
        private static readonly int[] DecalsPerLevel = { 0, 6, 14, 26 };

        /// <summary>
        /// Scene name at the last rebuild. Null after Forget, which forces the next Scan to
        /// rebuild.
        /// </summary>
        private static string _scene;
        /// <summary>
        /// Earliest unscaled time for the next full portal count, so the costly search runs at most
        /// every 5 s.
        /// </summary>
        private static float _nextCheck;
        // Un seul bandeau pour tous les gestes. « None » quand on ne tient rien.
        private Kind _holdKind;
        /// <summary>
        /// Index that belongs to _holdKind. Changing either one restarts the timer in Update.
        /// </summary>
        private int _holdIndex = -1;
        private float _holdStart;
        /// <summary>
        /// Set once a request has been sent, so holding the key further does nothing until it is
        /// released.
        /// </summary>
        private bool _waitRelease;
        /// <summary>
        /// Next time ApplyLooks may run, which limits it to four passes per second.
        /// </summary>
        private float _nextLook;

        // ------------------------------------------------------------------
        // Ce qui se voit autour du monde
        // ------------------------------------------------------------------

        /// <summary>Les portails de cette partie, dans un ordre qui ne change pas pendant toute la nuit.</summary>
        internal static System.Collections.Generic.IReadOnlyList<Portal> Portals
        {
            // Every read rescans first, so callers see the list rebuilt for the current scene.
            get
            {
                Scan();
                return PortalList;
            }
        }

        internal static int FireCount
        {
            get
            {
                Scan();
                return FireList.Count;
            }
        }

        /// <summary>
        /// Does not call Scan itself and returns Vector3.zero for an index out of range. Callers
        /// read FireCount first, which does scan.
        /// </summary>
        internal static Vector3 FireCenter(int i)
        {
            return i >= 0 && i < FireList.Count ? FireList[i].Center : Vector3.zero;
        }

        /// <summary>
        /// Goes through Portals, so it rescans. Returns Vector3.zero for a bad index or a destroyed
        /// portal.
        /// </summary>
        internal static Vector3 PortalPosition(int i)
        {
            System.Collections.Generic.IReadOnlyList<Portal> portals = Portals;
            return i >= 0 && i < portals.Count && portals[i] != null ? portals[i].transform.position : Vector3.zero;
        }

        /// <summary>Relit les portails et les feux quand la scène change ou qu'un portail a disparu.</summary>
        private static void Scan()
        {
            // Cheap early exits come first. The full portal search runs only when the scene
            // changed, a portal was destroyed, or the 5 s recheck finds a different count.
            string scene = SceneManager.GetActiveScene().name;
            // A destroyed Unity object compares equal to null, so this detects portals removed
            // since the last rebuild.
            bool gone = PortalList.Any(p => p == null);
            // Same scene, none gone and a non-empty list: nothing to do, with no timer involved.
            if (scene == _scene && !gone && PortalList.Count > 0) return;
            // Here the list is empty in the same scene, so the search is retried only once the 5 s
            // delay has passed.
            if (scene == _scene && !gone && Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + 5f;
            int found = UnityEngine.Object.FindObjectsOfType<Portal>().Length;
            // Still the same scene and count, for example 0 portals again, so the old lists are
            // kept.
            if (scene == _scene && !gone && found == PortalList.Count) return;

            // Une autre partie : les décors d'avant sont probablement partis.
            RestoreLooks();
            // Looks and fires of the previous scene are reset above, before the lists that point
            // at them are replaced.
            _scene = scene;
            PortalList.Clear();
            // Sorting by x then z makes each index depend only on where the portal stands, not on
            // the order Unity returns objects.
            PortalList.AddRange(UnityEngine.Object.FindObjectsOfType<Portal>()
                .OrderBy(p => p.transform.position.x).ThenBy(p => p.transform.position.z));
            // Fires and looks are rebuilt after the portal list because both skip or follow
            // portals.
            FindFires();
            FindPortalRenderers();
            Log.Info($"[Saboteur] {PortalList.Count} portail(s), {FireList.Count} feu(x) de camp dans « {scene} ».");
        }

        private static void FindFires()
        {
            FireList.Clear();
            // The true argument includes inactive particle systems, so fires that are hidden right
            // now are found too.
            ParticleSystem[] all = UnityEngine.Object.FindObjectsOfType<ParticleSystem>(true);
            foreach (ParticleSystem particles in all)
            {
                // Effects under portals, players or items are never campfires, whatever their
                // names.
                if (particles.GetComponentInParent<Portal>() != null) continue;
                if (particles.GetComponentInParent<PlayerController>() != null) continue;
                if (particles.GetComponentInParent<Item>() != null) continue;
                // Builds "self|parent|grandparent" in lower case. Empty parts are used where a
                // parent is missing.
                string name = $"{particles.name}|{(particles.transform.parent != null ? particles.transform.parent.name : "")}|{(particles.transform.parent != null && particles.transform.parent.parent != null ? particles.transform.parent.parent.name : "")}".ToLowerInvariant();
                // The match is on any substring. "firefl" in NotFireWords rules out names such as
                // fireflies.
                if (!FireWords.Any(name.Contains) || NotFireWords.Any(name.Contains)) continue;
                Vector3 at = particles.transform.position;
                // Les particules d'un même foyer tombent toutes au même endroit.
                Fire fire = FireList.FirstOrDefault(f => Vector3.Distance(f.Center, at) < PortalReach);
                if (fire == null) FireList.Add(fire = new Fire { Center = at });
                fire.Particles.Add(particles);
                // The original rate and size are saved in the same order as Particles, so Smother
                // can scale from them and restore them.
                fire.Rates.Add(particles.emission.rateOverTimeMultiplier);
                fire.Sizes.Add(particles.main.startSizeMultiplier);
            }
            // Same x-then-z order as the portals, so a fire's index follows its position.
            FireList.Sort((a, b) => a.Center.x != b.Center.x ? a.Center.x.CompareTo(b.Center.x) : a.Center.z.CompareTo(b.Center.z));
            // Beyond the state's capacity, the fires with the largest x (then z) are dropped.
            if (FireList.Count > SaboteurState.MaxFires) FireList.RemoveRange(SaboteurState.MaxFires, FireList.Count - SaboteurState.MaxFires);
            // Pour le journal : ce que chaque foyer contient vraiment.
            foreach (Fire fire in FireList)
                Log.Info($"[Saboteur] Feu de camp {fire.Center} : {string.Join(", ", fire.Particles.Select(p => p.name).Distinct())}");
            // With no fire found, up to 60 distinct particle names are logged instead.
            if (FireList.Count == 0)
                Log.Info($"[Saboteur] Aucun feu de camp reconnu ; particules de la carte : {string.Join(", ", all.Select(p => p.name).Distinct().Take(60))}");
        }

        /// <summary>
        /// Ce que chaque portail montre vraiment : ses Mesh Renderers hors effets du portail, en repli
        /// les Mesh Renderers proches de lui, puis, s'il a un LODGroup, seulement ceux de son premier niveau.
        /// </summary>
        private static void FindPortalRenderers()
        {
            // Looks is rebuilt in PortalList order, so look i always belongs to portal i.
            Looks.Clear();
            // Filled on first need and shared by every portal in this pass, so the scene is
            // searched at most once.
            MeshRenderer[] meshes = null;
            foreach (Portal portal in PortalList)
            {
                var look = new PortalLook();
                Transform effects = portal.portalEffects != null ? portal.portalEffects.transform : null;
                foreach (MeshRenderer mesh in portal.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // Renderers under the portal's own effects object are left out. All of them
                    // are kept if it has no effects.
                    if (effects == null || !mesh.transform.IsChildOf(effects))
                        look.Renderers.Add(mesh);
                }
                if (look.Renderers.Count == 0)
                {
                    // Rien sous le portail : on prend les petits modèles tout autour, hors butin, joueurs et objets.
                    meshes = meshes ?? UnityEngine.Object.FindObjectsOfType<MeshRenderer>();
                    Vector3 center = portal.transform.position;
                    foreach (MeshRenderer mesh in meshes)
                    {
                        if (mesh.bounds.size.magnitude >= 12f) continue;
                        if (Vector3.Distance(mesh.bounds.center, center) >= 3.5f) continue;
                        if (mesh.GetComponentInParent<Loot>() != null || mesh.GetComponentInParent<PlayerController>() != null || mesh.GetComponentInParent<Item>() != null) continue;
                        look.Renderers.Add(mesh);
                    }
                }
                // On ne garde que les renderers du premier niveau de détail.
                LODGroup lods = portal.GetComponentInChildren<LODGroup>() ?? portal.GetComponent<LODGroup>();
                if (lods != null && lods.GetLODs().Length > 0)
                {
                    Renderer[] best = lods.GetLODs()[0].renderers;
                    look.Renderers.RemoveAll(r => !best.Contains(r));
                }
                look.Portal = portal;
                Looks.Add(look);
                // Logs which renderers each portal will carry cracks on.
                Log.Info($"[Saboteur] Portail {portal.transform.position} : craquelures sur {string.Join(", ", look.Renderers.Select(r => r.name))}");
            }
        }

        private static void RestoreLooks()
        {
            // Destroys only what this class created (decals, layer, glow). The portal's own model
            // is untouched.
            foreach (PortalLook look in Looks)
            {
                foreach (GameObject decal in look.Decals)
                    if (decal != null) UnityEngine.Object.Destroy(decal);
                if (look.Layer != null) UnityEngine.Object.Destroy(look.Layer.gameObject);
                if (look.Glow != null) UnityEngine.Object.Destroy(look.Glow.gameObject);
            }
            Looks.Clear();
            // Smother with false puts back the saved emission rate and start size of every fire.
            foreach (Fire fire in FireList) Smother(fire, false);
        }

        // ------------------------------------------------------------------
        // Règles putatives (service de partie, donc aussi côté hôte)
        // ------------------------------------------------------------------

        internal static bool IsActiveSaboteur(PlayerController p)
        {
            // The saboteur must be alive, not a wolf, hold the role, and the mod must be enabled.
            return p != null && !p.IsDead && !p.IsWolf && Plugin.Enabled
                && ExtendedRoles.Has(p, ExtendedRole.Saboteur);
        }

        /// <summary>Le portail touché en premier par le regard, jusqu'à la portée donnée.</summary>
        internal static int AimedPortal(float reach)
        {
            // Returns -1 without a camera. Otherwise the first non-player hit along the view ray
            // decides.
            Camera cam = LocalCamera();
            if (cam == null) return -1;
            // Hits are sorted by distance because RaycastAll does not order them. Trigger
            // colliders are ignored.
            foreach (RaycastHit hit in Physics.RaycastAll(cam.transform.position, cam.transform.forward,
                reach, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                // Player colliders are skipped, so the local player's own body does not block the
                // ray.
                if (hit.collider.GetComponentInParent<PlayerController>() != null) continue;
                Portal portal = hit.collider.GetComponentInParent<Portal>();
                // The nearest other hit ends the search, so a wall in front of a portal returns
                // -1.
                return portal != null ? IndexOf(portal) : -1;
            }
            return -1;
        }

        private static Camera LocalCamera()
        {
            // Uses the local player's camera when it exists, else Camera.main, which may be null.
            PlayerController local = PlayerController.Local;
            if (local != null && local.LocalCameraHandler != null && local.LocalCameraHandler.LocalCamera != null)
                return local.LocalCameraHandler.LocalCamera;
            return Camera.main;
        }

        internal static bool CanDo(PlayerController p, Kind kind, int index)
        {
            SaboteurState state = Plugin.State;
            // Trigger is checked before the null checks below. CanTrigger covers null player and
            // state, and && reads CooldownLeft only after it passes.
            if (kind == Kind.Trigger) return CanTrigger(p) && state.CooldownLeft <= 0f;
            // Every other kind needs a living non-wolf player, a valid state object and the Play
            // state.
            if (p == null || p.IsDead || p.IsWolf || state == null || !state.Object.IsValid || GameManager.State.Current != GameState.EGameState.Play) return false;
            Vector3 pos = p.transform.position;
            switch (kind)
            {
                case Kind.Portal:
                    // Arming a portal needs: an index inside both the list and MaxPortals, the
                    // portal not armed, the armed count below Plugin.MaxArmed, the level below
                    // MaxLevel, and the portal within ServerPortalReach.
                    return IsActiveSaboteur(p) && index >= 0 && index < Portals.Count && index < SaboteurState.MaxPortals && !state.Armed(index)
                        && ArmedCount(state) < Plugin.MaxArmed && state.PortalLevel(index) < MaxLevel
                        && Flat(PortalPosition(index), pos) < ServerPortalReach;
                case Kind.Fire:
                    // Smothering needs the saboteur role and a lit fire within 3.8 horizontal
                    // units.
                    return IsActiveSaboteur(p) && index >= 0 && index < FireCount && !state.FireOut(index)
                        && Flat(FireCenter(index), pos) < 3.8f;
                case Kind.Relight:
                    // Relighting needs no role: any living non-wolf player near a fire that is out
                    // may do it.
                    return Plugin.Enabled && index >= 0 && index < FireCount && state.FireOut(index)
                        && Flat(FireCenter(index), pos) < 3.8f;
                default:
                    return false;
            }
        }

        internal static bool CanTrigger(PlayerController p)
        {
            SaboteurState state = Plugin.State;
            // Unlike CanDo's other kinds, this does not check IsWolf. It needs at least one armed
            // bit and the Play state.
            return p != null && !p.IsDead && Plugin.Enabled && ExtendedRoles.Has(p, ExtendedRole.Saboteur)
                && state != null && state.Object.IsValid && state.ArmedBits != 0
                && GameManager.State.Current == GameState.EGameState.Play;
        }

        internal static bool Recharging(PlayerController p)
        {
            SaboteurState state = Plugin.State;
            // True while triggering would be allowed except for the cooldown. Update uses it to
            // hide the Trigger target.
            return CanTrigger(p) && state.CooldownLeft > 0f;
        }

        internal static int ArmedCount(SaboteurState state)
        {
            int n = 0;
            // Counts set bits by clearing the lowest one each turn: 0b1011 becomes 0b1010, 0b1000,
            // then 0, giving 3. An invalid or null state counts as 0.
            for (int bits = state != null && state.Object.IsValid ? state.ArmedBits : 0; bits != 0; bits &= bits - 1) n++;
            return n;
        }

        internal static Kind TargetOf(PlayerController p, out int index)
        {
            // A portal or fire nearby always wins. Trigger is only the fallback when nothing else
            // is in reach.
            Kind kind = TargetHere(p, out index);
            // The Trigger fallback is offered only to the local player, and only when the cooldown
            // is over.
            if (kind == Kind.None && p == PlayerController.Local && CanTrigger(p) && !Recharging(p)) return Kind.Trigger;
            return kind;
        }

        private static Kind TargetHere(PlayerController p, out int index)
        {
            index = -1;
            SaboteurState state = Plugin.State;
            // index stays -1 whenever None is returned.
            if (p == null || p.IsDead || p.IsWolf || state == null || !state.Object.IsValid || GameManager.State.Current != GameState.EGameState.Play) return Kind.None;
            Vector3 pos = p.transform.position;
            bool saboteur = IsActiveSaboteur(p);

            Kind best = Kind.None;
            float bestDist = float.MaxValue;
            // Portals are picked by the view ray, and only for the local player because the camera
            // is local.
            if (saboteur && p == PlayerController.Local)
            {
                int aimed = AimedPortal(AimReach);
                // These are the same limits CanDo applies to Portal, minus the distance check, so
                // the target shown matches what may be requested. An aimed portal returns at once,
                // before any fire.
                if (aimed >= 0 && aimed < SaboteurState.MaxPortals && state.PortalLevel(aimed) < MaxLevel && !state.Armed(aimed) && ArmedCount(state) < Plugin.MaxArmed)
                { index = aimed; return Kind.Portal; }
            }
            for (int i = 0; i < FireCount; i++)
            {
                // The nearest fire within FireReach wins. A lit fire seen by a non-saboteur
                // matches neither branch and does not lower bestDist.
                float d = Flat(FireList[i].Center, pos);
                if (d >= FireReach || d >= bestDist) continue;
                bool fireOut = state.FireOut(i);
                // The saboteur gets Fire on a lit fire. Anyone gets Relight on a fire that is out,
                // if the mod is enabled.
                if (saboteur && !fireOut) { bestDist = d; best = Kind.Fire; index = i; }
                else if (fireOut && Plugin.Enabled) { bestDist = d; best = Kind.Relight; index = i; }
            }
            return best;
        }

        internal static int IndexOf(Portal portal)
        {
            // Returns -1 when the portal is not in the list, such as a portal from an earlier
            // scan.
            return Portals is System.Collections.Generic.List<Portal> list ? list.IndexOf(portal) : -1;
        }

        internal static int LookedPortal()
        {
            // First tries a ray 80 units long (AimReach times 20). Without a direct hit it falls
            // back to the cone search.
            int aimed = AimedPortal(AimReach * 20f);
            if (aimed >= 0) return aimed;
            System.Collections.Generic.IReadOnlyList<Portal> portals = Portals;
            // The cone test aims at a point 1.5 units above each portal's origin. Destroyed
            // portals are skipped through the null position.
            return Looked(portals.Count, i => portals[i] != null ? (Vector3?)(portals[i].transform.position + Vector3.up * TriggerSeconds) : null);
        }

        internal static int LookedFire()
        {
            // Fire centers are used as they are, with no height offset.
            return Looked(FireCount, i => FireList[i].Center);
        }

        /// <summary>Ce qu'on vise : le plus proche de la ligne de vue dans un grand cône.</summary>
        private static int Looked(int count, Func<int, Vector3?> position)
        {
            // Keeps the candidate with the smallest angle to the view direction. It must be under
            // 12 degrees and under 80 units away. Returns -1 otherwise or without a camera.
            Camera cam = LocalCamera();
            if (cam == null) return -1;
            int best = -1;
            float bestAngle = 12f;
            for (int i = 0; i < count; i++)
            {
                Vector3? at = position(i);
                if (at == null) continue;
                Vector3 to = at.Value - cam.transform.position;
                float angle = Vector3.Angle(cam.transform.forward, to);
                if (to.magnitude < 80f && angle < bestAngle) { bestAngle = angle; best = i; }
            }
            return best;
        }

        private static float Flat(Vector3 a, Vector3 b)
        {
            // Heights are dropped, so reach checks ignore floors and the height of portals.
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        // ------------------------------------------------------------------
        // Appui, visibilité, animation
        // ------------------------------------------------------------------

        private void Awake()
        {
            // Only the last Sabotage to wake is reachable through Instance.
            Instance = this;
        }

        private void Update()
        {
            // Looks and glow are refreshed before the input checks, so they keep updating even
            // when there is no local player.
            ApplyLooks();
            AnimateGlow();
            PlayerController p = PlayerController.Local;
            if (p == null || p.Object == null || !p.Object.IsValid) return;
            bool held = InputManager.Instance != null && InputManager.Instance.SecondaryInteractHeld;
            // Releasing the key clears _waitRelease, which makes the next press count again.
            if (!held) _waitRelease = false;
            Kind now = TargetOf(p, out int index);
            // Clearing _holdKind here hides the bar and restarts the next hold from zero.
            if (!held || _waitRelease || now == Kind.None) { _holdKind = Kind.None; return; }
            // A new target, for example turning from one fire to another, restarts the timer.
            if (now != _holdKind || index != _holdIndex) { _holdKind = now; _holdIndex = index; _holdStart = Time.time; }
            // Waits 1.5 s for Trigger and 3 s otherwise, measured from _holdStart.
            if (Time.time - _holdStart < (_holdKind == Kind.Trigger ? TriggerSeconds : HoldSeconds)) return;
            // Marks the press as used before the request, so one hold sends exactly one
            // RequestAction.
            _waitRelease = true;
            _holdKind = Kind.None;
            Plugin.RequestAction(now, index);
        }

        private void OnGUI()
        {
            if (_holdKind == Kind.None) return;
            // Fraction of the hold done, clamped to 0..1. After 1.5 s of a 3 s hold the bar is
            // half full.
            float p = Mathf.Clamp01((Time.time - _holdStart) / (_holdKind == Kind.Trigger ? TriggerSeconds : HoldSeconds));
            float w = Screen.width * 0.25f;
            float h = 18f;
            // The bar is a quarter of the screen wide, centered, at 62% of the screen height.
            var bar = new Rect((Screen.width - w) / 2f, Screen.height * 0.62f, w, h);
            GUI.Box(bar, "");
            // Relight draws brighter orange than the other actions. The color is set back to white
            // after drawing.
            GUI.color = _holdKind == Kind.Relight ? new Color(1f, 0.6f, 0.2f) : new Color(0.75f, 0.45f, 0.3f);
            GUI.DrawTexture(new Rect(bar.x + 2f, bar.y + 2f, (w - 4f) * p, h - 4f), Texture2D.whiteTexture);
            GUI.color = Color.white;
            string label = _holdKind == Kind.Trigger ? Translations.Text("Déclenchement des sabotages…", "Triggering the sabotages…")
                : _holdKind == Kind.Portal ? Translations.Text("Tu piège le portail… (maintiens la touche)", "Rigging the portal… (hold the key)")
                : _holdKind == Kind.Fire ? Translations.Text("Le feu s'étouffe… (maintiens la touche)", "Smothering the fire… (hold the key)")
                : Translations.Text("Tu ravives le feu… (maintiens la touche)", "Relighting the fire… (hold the key)");
            GUI.Label(new Rect(bar.x, bar.y - 22f, w, 20f), label);
        }
        private void ApplyLooks()
        {
            // Limited to one pass every 0.25 s.
            if (Time.time < _nextLook) return;
            _nextLook = Time.time + 0.25f;
            SaboteurState state = Plugin.State;
            bool have = state != null && state.Object != null && state.Object.IsValid;
            // Without a GameManager nothing is rescanned or changed.
            if (NoGame()) return;
            Scan();
            for (int i = 0; i < Looks.Count; i++)
            {
                // Aucun état joignable : on revient au monde d'avant.
                int level = have ? Mathf.Clamp(state.PortalLevel(i), 0, MaxLevel) : 0;
                PortalLook look = Looks[i];
                // Applied starts at 0, so nothing is built or shown until a portal first reaches
                // level 1.
                if (look.Applied != level)
                {
                    look.Applied = level;
                    Log.Info($"[Saboteur] Portail #{i + 1} : craquelures niveau {level} sur {look.Renderers.Count(r => r != null)} modèle(s).");
                    // Building is tried only once per look. A layer that could not be built is not
                    // retried, and decals take its place.
                    if (!look.Tried && level > 0)
                    {
                        look.Tried = true;
                        look.Layer = BuildLayer(look);
                        if (look.Layer == null) BuildDecals(look, i);
                        else look.Glow = UnityEngine.Object.Instantiate(look.Layer.gameObject, look.Layer.transform.parent).GetComponent<MeshRenderer>();
                        if (look.Glow != null) look.Glow.name = "SaboteurGlow";
                    }
                    if (look.Layer != null)
                    {
                        // Level 0 hides the layer and the glow. Higher levels swap in that level's
                        // shared materials.
                        look.Layer.gameObject.SetActive(level > 0);
                        if (level > 0) look.Layer.sharedMaterial = LayerMaterial(level);
                        if (look.Glow != null)
                        {
                            look.Glow.gameObject.SetActive(level > 0);
                            if (level > 0) look.Glow.sharedMaterial = GlowMaterial(level);
                        }
                    }
                    // The first 0, 6, 14 or 26 decals are shown at levels 0 to 3. A look built
                    // with a layer has no decals, so this does nothing for it.
                    int shown = DecalsPerLevel[level];
                    for (int k = 0; k < look.Decals.Count; k++)
                        if (look.Decals[k] != null) look.Decals[k].SetActive(k < shown);
                }
            }
            // Fires follow the state. Without a reachable state every fire is relit.
            for (int i = 0; i < FireList.Count; i++)
            {
                bool fireOut = have && state.FireOut(i);
                if (FireList[i].Smothered != fireOut) Smother(FireList[i], fireOut);
            }
        }

        private static bool NoGame()
        {
            return GameManager.Instance == null;
        }

        private static void Smother(Fire fire, bool smothered)
        {
            // The state flag is stored first, so ApplyLooks does not apply the same change again.
            fire.Smothered = smothered;
            for (int i = 0; i < fire.Particles.Count; i++)
            {
                ParticleSystem ps = fire.Particles[i];
                // Destroyed particle systems are skipped. Index i stays aligned with Rates and
                // Sizes.
                if (ps == null) continue;
                ParticleSystem.EmissionModule em = ps.emission;
                // Scales from the saved originals, not from the current values, so repeated calls
                // never add up: 15% emission and 55% size while smothered.
                em.rateOverTimeMultiplier = fire.Rates[i] * (smothered ? 0.15f : 1f);
                ParticleSystem.MainModule main = ps.main;
                main.startSizeMultiplier = fire.Sizes[i] * (smothered ? 0.55f : 1f);
            }
        }

        // ------------------------------------------------------------------
        // Craquelures : une couche posée sur la forme de l'arche ou, à défaut, de petits
        // décalques collés à sa surface par des rayons. Le modèle lui-même n'est jamais touché.
        // ------------------------------------------------------------------

        private static Material _decalMaterial;
        /// <summary>
        /// Loaded once. _archLoaded stops the bundle lookup from repeating when the prefab is
        /// missing.
        /// </summary>
        private static GameObject _archPrefab;
        private static bool _archLoaded;
        /// <summary>
        /// Built from the first portal that gets a layer, then shared by every later layer and
        /// glow.
        /// </summary>
        private static Mesh _layerMesh;
        private static Material[] _layerMaterials;

        /// <summary>Repli sans couche : des décalques posés au hasard sur les faces planes de l'arche.</summary>
        private static void BuildDecals(PortalLook look, int index)
        {
            if (look.Portal == null) return;
            // Decals are aimed inside the first renderer's bounds. Without one, a 4 by 4 by 2 box
            // 2 units above the portal is used.
            Bounds box = look.Renderers.Count > 0 && look.Renderers[0] != null ? look.Renderers[0].bounds
                : new Bounds(look.Portal.transform.position + Vector3.up * 2f, new Vector3(4f, 4f, 2f));
            // The seed depends only on the portal index, so the same index always gets the same
            // layout.
            var random = new Random(4242 + index);
            Material material = DecalMaterial();
            int wanted = DecalsPerLevel[MaxLevel];
            int tries = 0;
            // Stops at 26 decals or after 650 rays, whichever comes first.
            while (look.Decals.Count < wanted && tries++ < wanted * 25)
            {
                // The target point avoids the bottom 0.3 units of the box. The ray direction is
                // flattened vertically by 0.6.
                var target = new Vector3(Lerp(random, box.min.x, box.max.x), Lerp(random, box.min.y + 0.3f, box.max.y), Lerp(random, box.min.z, box.max.z));
                Vector3 dir = new Vector3((float)random.NextDouble() - 0.5f, ((float)random.NextDouble() - 0.5f) * 0.6f, (float)random.NextDouble() - 0.5f).normalized;
                // The ray starts outside the box on the far side of the target and is long enough
                // to cross the whole box.
                RaycastHit[] hits = Physics.RaycastAll(target - dir * (box.extents.magnitude + 1f), dir,
                    box.extents.magnitude * 2f + 2f, ~0, QueryTriggerInteraction.Ignore);
                foreach (RaycastHit hit in hits.OrderBy(h => h.distance))
                {
                    // Hits on other objects are passed over. The first hit on this portal decides,
                    // even when it is not the nearest.
                    if (hit.collider.GetComponentInParent<Portal>() != look.Portal) continue;
                    float size = Lerp(random, 0.3f, 0.55f);
                    // If the surface around the hit is not flat for the decal's half size, this
                    // ray is dropped and a new one is tried.
                    if (!FlatAround(hit, look.Portal, size * 0.5f)) break;
                    GameObject decal = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    // The quad's collider is removed so decals do not block players or later rays.
                    UnityEngine.Object.Destroy(decal.GetComponent<Collider>());
                    decal.name = "SaboteurCrack";
                    decal.transform.SetParent(look.Portal.transform, true);
                    // Pushed 1.2 cm off the surface so the quad does not flicker with it.
                    decal.transform.position = hit.point + hit.normal * 0.012f;
                    // LookRotation(-normal) turns the quad's visible side out of the surface. The
                    // random roll varies the crack's direction.
                    decal.transform.rotation = Quaternion.LookRotation(-hit.normal) * Quaternion.Euler(0f, 0f, (float)random.NextDouble() * 360f);
                    // Divided by the portal's x scale so the world size stays close to size once
                    // the decal is parented.
                    decal.transform.localScale = Vector3.one * size / Mathf.Max(0.01f, look.Portal.transform.lossyScale.x);
                    MeshRenderer renderer = decal.GetComponent<MeshRenderer>();
                    renderer.sharedMaterial = material;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    // Created hidden. ApplyLooks shows them by level.
                    decal.SetActive(false);
                    look.Decals.Add(decal);
                    break;
                }
            }
            Log.Info($"[Saboteur] Portail #{index + 1} : {look.Decals.Count} fissure(s) préparée(s) sur l'arche.");
        }

        /// <summary>
        /// Les craquelures sont une usure : on prend la forme de l'arche du bundle et on peint dessus
        /// fissures, éclats et mousse, puis on la pose légèrement décollée du modèle. L'original reste
        /// intact. Si la forme ne peut pas se lire, on retombe sur les décalques.
        /// </summary>
        private static MeshRenderer BuildLayer(PortalLook look)
        {
            if (!_archLoaded)
            {
                _archLoaded = true;
                _archPrefab = ModAssets.FirstPrefab(typeof(Sabotage).Assembly, "arch_04");
                if (_archPrefab == null) Log.Warning("[Saboteur] Bundle arch_04 introuvable : fissures en décalques.");
            }
            if (_archPrefab == null || look.Portal == null) return null;
            // The mesh filter whose name contains "LOD0" is preferred, else the first one found.
            MeshFilter source = _archPrefab.GetComponentsInChildren<MeshFilter>(true)
                .OrderBy(f => f.name.Contains("LOD0") ? 0 : 1).FirstOrDefault();
            if (source == null || source.sharedMesh == null) return null;
            // Vertices and normals can only be read from a readable mesh, so an unreadable one
            // leads to the decal fallback.
            if (!source.sharedMesh.isReadable)
            {
                Log.Warning($"[Saboteur] Maillage « {source.sharedMesh.name} » du bundle illisible (Read/Write désactivé à l'import) : fissures en décalques.");
                return null;
            }
            // La couche reprend sous le portail la place qu'a le maillage dans le modèle du bundle.
            Matrix4x4 toArch = _archPrefab.transform.worldToLocalMatrix * source.transform.localToWorldMatrix;
            var crackLayer = new GameObject("SaboteurCracks");
            crackLayer.transform.SetParent(look.Portal.transform, false);
            crackLayer.transform.localPosition = toArch.GetColumn(3);
            crackLayer.transform.localRotation = toArch.rotation;
            crackLayer.transform.localScale = toArch.lossyScale;
            // The scale folds in the first portal's lossy scale. Later portals reuse this mesh
            // even if their scale differs.
            if (_layerMesh == null) _layerMesh = LayerMesh(source.sharedMesh,
                Vector3.Scale(look.Portal.transform.lossyScale, toArch.lossyScale));
            crackLayer.AddComponent<MeshFilter>().sharedMesh = _layerMesh;
            MeshRenderer layer = crackLayer.AddComponent<MeshRenderer>();
            layer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            layer.receiveShadows = false;
            // Hidden until ApplyLooks sets a level.
            crackLayer.SetActive(false);
            Log.Info($"[Saboteur] Fissures sur la forme de l'arche (« {source.sharedMesh.name} », {source.sharedMesh.vertexCount} sommets).");
            return layer;
        }

        /// <summary>
        /// Must be a power of two, because the crack code wraps pixels with &amp; (TileSize - 1).
        /// </summary>
        private const int TileSize = 256;
        /// <summary>
        /// One texture repeat covers 1.2 units of surface.
        /// </summary>
        private const float TileMeters = 1.2f;

        /// <summary>
        /// Une copie de l'arche habillée d'UVs : chaque face reçoit la texture en projection planaire
        /// selon son axe dominant, à l'échelle du matériau. Les sommets sont repoussés d'un peu plus
        /// d'un centimètre sur leur normale.
        /// </summary>
        private static Mesh LayerMesh(Mesh source, Vector3 scale)
        {
            Vector3[] vertices = source.vertices;
            Vector3[] normals = source.normals;
            // When the source has no usable normals, they are recalculated on a copy so the source
            // mesh is left unchanged.
            if (normals == null || normals.Length != vertices.Length)
            {
                Mesh copy = UnityEngine.Object.Instantiate(source);
                copy.RecalculateNormals();
                normals = copy.normals;
            }
            var uvs = new Vector2[vertices.Length];
            var colors = new Color[vertices.Length];
            var offset = new Vector3[vertices.Length];
            for (int k = 0; k < vertices.Length; k++)
            {
                Vector3 n = normals[k];
                Vector3 scaled = Vector3.Scale(vertices[k], scale);
                float ax = Mathf.Abs(n.x), ay = Mathf.Abs(n.y), az = Mathf.Abs(n.z);
                // Each vertex is projected on the plane of its dominant normal axis. Normal (0.1,
                // 0.9, 0.2) has y largest, so the UV is (x, z) / 1.2 in scaled units.
                Vector2 flat = ax >= ay && ax >= az ? new Vector2(scaled.z, scaled.y)
                    : ay >= az ? new Vector2(scaled.x, scaled.z) : new Vector2(scaled.x, scaled.y);
                uvs[k] = flat / TileMeters;
                colors[k] = Color.white;
                // Dividing the normal by the scale on each axis makes the push about 1.2 cm after
                // scaling. The 0.001 floor avoids division by zero.
                offset[k] = vertices[k] + new Vector3(n.x / Mathf.Max(0.001f, scale.x),
                    n.y / Mathf.Max(0.001f, scale.y), n.z / Mathf.Max(0.001f, scale.z)) * 0.012f;
            }
            // The index format is copied so meshes with more than 65535 vertices keep working.
            var mesh = new Mesh { name = source.name + "_Cracks", indexFormat = source.indexFormat };
            mesh.vertices = offset;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.colors = colors;
            mesh.subMeshCount = 1;
            // All the source triangles go into one submesh, so one material covers the whole arch.
            mesh.SetTriangles(source.triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Un matériau d'usure par niveau, préparé une seule fois.</summary>
        private static Material LayerMaterial(int level)
        {
            if (_layerMaterials == null)
            {
                // Slot 0 stays empty. Levels 1 to 3 each get a material.
                _layerMaterials = new Material[4];
                Shader shader = Shader.Find("Sprites/Default");
                Color32[][] tiles = WornTiles();
                for (int lvl = 1; lvl <= MaxLevel; lvl++)
                {
                    var tex = new Texture2D(TileSize, TileSize, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, name = "SaboteurWear" + lvl };
                    tex.SetPixels32(tiles[lvl]);
                    // Mipmaps are generated so the tiling texture stays smooth at a distance.
                    tex.Apply(true);
                    // Queue 2460 draws the wear just before the glow at 2461.
                    _layerMaterials[lvl] = new Material(shader) { name = "SaboteurWear" + lvl, mainTexture = tex, renderQueue = 2460 };
                }
            }
            // Levels outside 1..MaxLevel are clamped, so 0 maps to level 1.
            return _layerMaterials[Mathf.Clamp(level, 1, MaxLevel)];
        }

        /// <summary>Ce qui s'use : eau courant dans la longueur, mousse, fissures de plus en plus nombreuses.</summary>
        private static Color32[][] WornTiles()
        {
            int n = TileSize;
            // Three smooth noise fields with fixed seeds, so the textures are the same on every
            // build.
            float[] water = TileNoise(n, 8, 11);
            float[] noise = TileNoise(n, 4, 23);
            float[] grain = TileNoise(n, 6, 37);
            // The mask carries over from level to level: cracks add up to 3, 8 and 16, and each
            // level contains the ones before it.
            var mask = new bool[n * n];
            var random = new Random(1337);
            int[] cracks = { 0, 3, 5, 8 };
            var tiles = new Color32[4][];
            _crackMasks = new bool[4][];
            for (int lvl = 1; lvl <= MaxLevel; lvl++)
            {
                // Crack length is 47, 59 or 71 steps by level. Width is 1 at level 1, 2 after.
                for (int k = 0; k < cracks[lvl]; k++)
                    CrackMask(mask, random, random.Next(n), random.Next(n), (float)(random.NextDouble() * Mathf.PI * 2), 35 + lvl * 12, lvl == 1 ? 1 : 2);
                // Éclats : petites traînées secondaires sur les grandes fissures du niveau 3.
                if (lvl == 3)
                    for (int k = 0; k < 400; k++)
                    {
                        // 400 random pixels are sampled. Those already on a crack grow a rough
                        // disc of radius 1 to 3, wrapped at the tile edges.
                        int i = random.Next(n * n);
                        if (!mask[i]) continue;
                        int x = i % n, y = i / n;
                        int d = 1 + random.Next(3);
                        for (int yy = -d; yy <= d; yy++)
                            for (int xx = -d; xx <= d; xx++)
                                if (xx * xx + yy * yy <= d * d + random.Next(2)) mask[((y + yy) & (n - 1)) * n + ((x + xx) & (n - 1))] = true;
                    }
                // progress is 1/3, 2/3 or 1.
                float progress = lvl / (float)MaxLevel;
                var pixels = new Color32[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        int i = y * n + x;
                        // The stain threshold drops as progress grows. At level 1 it is 0.62 -
                        // 0.117 = 0.503, with alpha scaled by 0.287.
                        float wash = Mathf.Clamp01((water[i] * 0.6f + noise[i] * 0.4f - (0.62f - progress * 0.35f)) * 3f) * (0.18f + progress * 0.32f);
                        Color v = new Color(0.16f, 0.14f, 0.11f, wash);
                        // Moss appears only from level 2, where grain noise is above 0.78 - 0.18 ×
                        // progress.
                        float moss = lvl >= 2 ? Mathf.Clamp01((grain[i] - (0.78f - progress * 0.18f)) * 5f) * 0.55f : 0f;
                        if (moss > 0f) v = Color.Lerp(v, new Color(0.17f, 0.24f, 0.09f, Mathf.Max(v.a, moss)), moss);
                        bool crack = mask[i];
                        // A pixel just up-left of a crack pixel, and not itself on the crack, gets
                        // a light edge.
                        if (!crack && mask[((y + 1) & (n - 1)) * n + ((x + 1) & (n - 1))])
                            v = new Color(0.62f, 0.58f, 0.52f, 0.45f); // lèvre claire, bas-droite
                        if (crack) v = new Color(0.06f, 0.05f, 0.045f, 0.92f);
                        pixels[i] = v;
                    }
                tiles[lvl] = pixels;
                // A copy of the mask is kept per level, because later levels keep writing to the
                // same array.
                _crackMasks[lvl] = (bool[])mask.Clone();
            }
            return tiles;
        }

        /// <summary>
        /// Smooth value noise: a cells × cells grid of random values, blended with smoothstep. With
        /// n = 256 and cells = 8, x = 40 gives fx = 1.25, cell 1, tx = smoothstep(0.25).
        /// </summary>
        private static float[] TileNoise(int n, int cells, int seed)
        {
            var random = new Random(seed);
            var grid = new float[cells * cells];
            for (int k = 0; k < grid.Length; k++) grid[k] = (float)random.NextDouble();
            var values = new float[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float fx = x * cells / (float)n, fy = y * cells / (float)n;
                    int x0 = (int)fx, y0 = (int)fy;
                    float tx = Mathf.SmoothStep(0, 1, fx - x0), ty = Mathf.SmoothStep(0, 1, fy - y0);
                    // Grid indices wrap with modulo, so the noise tiles without a seam.
                    values[y * n + x] = Mathf.Lerp(Mathf.Lerp(grid[(y0 % cells) * cells + x0 % cells], grid[(y0 % cells) * cells + (x0 + 1) % cells], tx),
                        Mathf.Lerp(grid[((y0 + 1) % cells) * cells + x0 % cells], grid[((y0 + 1) % cells) * cells + (x0 + 1) % cells], tx), ty);
                }
            return values;
        }

        /// <summary>Une fissure qui serpente et se ramifie, repliée sur les bords de la tuile.</summary>
        private static void CrackMask(bool[] mask, Random random, float x, float y, float angle, int steps, int width)
        {
            int n = TileSize;
            for (int k = 0; k < steps; k++)
            {
                // The crack walks 3 pixels per step, with up to ±0.45 radians of heading change
                // each time.
                angle += (float)(random.NextDouble() - 0.5) * 0.9f;
                x += Mathf.Cos(angle) * 3f;
                y += Mathf.Sin(angle) * 3f;
                // Three stamps are set, going back along the heading, each a width × width square,
                // all wrapped at the tile edges.
                for (int d = 0; d < 3; d++)
                    for (int ox = 0; ox < width; ox++)
                        for (int oy = 0; oy < width; oy++)
                            mask[(((int)(y - Mathf.Sin(angle) * d) + ox) & (n - 1)) * n
                                 + (((int)(x - Mathf.Cos(angle) * d) + oy) & (n - 1))] = true;
                // Branches 10% of the time at ±0.9 radians, a third as long and 1 pixel wide. The
                // step count falls to zero, so the branching ends.
                if (random.NextDouble() < 0.1) CrackMask(mask, random, x, y, angle + (random.NextDouble() < 0.5 ? 0.9f : -0.9f), steps / 3, 1);
            }
        }

        /// <summary>
        /// Filled by WornTiles and read by GlowMaterial for levels 1 to 3.
        /// </summary>
        private static bool[][] _crackMasks;
        private static UnityEngine.Texture2D[][] _glowFrames;
        /// <summary>
        /// Glow frames for the decal texture, 128 pixels wide.
        /// </summary>
        private static UnityEngine.Texture2D[] _decalFrames;
        private static UnityEngine.Material[] _glowMaterials;
        private static readonly UnityEngine.Color[] GlowColors =
        {
            new UnityEngine.Color(0.62f, 0.20f, 1.00f),
            new UnityEngine.Color(0.20f, 0.48f, 1.00f),
            new UnityEngine.Color(0.20f, 1.00f, 0.62f),
        };
        /// <summary>
        /// Eight frames make one full color cycle, so the animation loops with no jump.
        /// </summary>
        private const int GlowFrameCount = 8;

        /// <summary>
        /// Les images de la lueur des fissures sont préparées en avance : l'animation ne fait que
        /// les faire défiler.
        /// </summary>
        private static UnityEngine.Texture2D[] GlowFrames(bool[] mask, int n)
        {
            // Bruit lissé : les couleurs glissent au lieu de scintiller au hasard d'un pixel à l'autre.
            float[] time = TileNoise(n, 3, 91);
            var frames = new UnityEngine.Texture2D[GlowFrameCount];
            for (int f = 0; f < GlowFrameCount; f++)
            {
                var pixels = new UnityEngine.Color32[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        int i = y * n + x;
                        // Pixels off the mask stay fully transparent.
                        if (!mask[i]) continue;
                        // Bord de la fissure : un voisin au moins est hors du masque.
                        bool rim = !mask[(y + 1) % n * n + x] || !mask[(y + n - 1) % n * n + x]
                            || !mask[y * n + (x + 1) % n] || !mask[y * n + (x + n - 1) % n];
                        // The hue shifts by 1/8 each frame, so over eight frames it goes once
                        // around the three colors. The time noise offsets it in different places.
                        float hue = UnityEngine.Mathf.Repeat(time[i] * 2.5f + x * 0.004f + f / 8f, 1f) * GlowColors.Length;
                        // Blends from one color toward the next in the list, wrapping from the
                        // last back to the first.
                        UnityEngine.Color a = GlowColors[(int)hue % GlowColors.Length], b = GlowColors[((int)hue + 1) % GlowColors.Length];
                        float t = hue - (int)hue;
                        UnityEngine.Color c = UnityEngine.Color.Lerp(a, b, UnityEngine.Mathf.SmoothStep(0f, 1f, t));
                        if (!rim) c = UnityEngine.Color.Lerp(c, UnityEngine.Color.white, 0.35f); // cœur chaud de la fissure
                        // Edges are slightly see-through. Cores are opaque and lighter.
                        c.a = rim ? 0.75f : 1f;
                        pixels[i] = c;
                    }
                // The 256 tile repeats across the arch. Other sizes, such as the 128 decal, clamp
                // at their edges.
                var tex = new UnityEngine.Texture2D(n, n, UnityEngine.TextureFormat.RGBA32, true) { wrapMode = n == TileSize ? UnityEngine.TextureWrapMode.Repeat : UnityEngine.TextureWrapMode.Clamp, name = "SaboteurGlow" + f };
                tex.SetPixels32(pixels);
                tex.Apply(true);
                frames[f] = tex;
            }
            return frames;
        }

        /// <summary>Une couleur qui glisse dans la matière, plus un pouls lent — jamais de lueur figée.</summary>
        private static void AnimateGlow()
        {
            // Does nothing until a glow or decal material exists.
            if (_glowMaterials == null && _decalMaterial == null) return;
            // Six frames per second, so one eight-frame loop lasts about 1.33 s.
            int frame = (int)(UnityEngine.Time.time * 6f) % GlowFrameCount;
            // The tint swings between 0.8 and 1.5, so the glow brightens and dims slowly.
            float pulse = 1.15f + 0.35f * UnityEngine.Mathf.Sin(UnityEngine.Time.time * 2.2f);
            var tint = new UnityEngine.Color(pulse, pulse, pulse, 1f);
            // The materials are shared, so every portal at the same level animates in step.
            if (_glowMaterials != null)
                for (int lvl = 1; lvl <= MaxLevel; lvl++)
                { _glowMaterials[lvl].mainTexture = _glowFrames[lvl][frame]; _glowMaterials[lvl].color = tint; }
            if (_decalMaterial != null && _decalFrames != null)
            { _decalMaterial.mainTexture = _decalFrames[frame]; _decalMaterial.color = tint; }
        }

        private static UnityEngine.Material GlowMaterial(int level)
        {
            if (_glowMaterials == null)
            {
                // Building the level-1 material runs WornTiles, which fills _crackMasks.
                if (_crackMasks == null) LayerMaterial(1); // prépare les masques
                _glowMaterials = new UnityEngine.Material[4];
                _glowFrames = new UnityEngine.Texture2D[4][];
                UnityEngine.Shader shader = UnityEngine.Shader.Find("Sprites/Default");
                for (int lvl = 1; lvl <= Sabotage.MaxLevel; lvl++)
                {
                    _glowFrames[lvl] = GlowFrames(_crackMasks[lvl], TileSize);
                    _glowMaterials[lvl] = new UnityEngine.Material(shader) { name = "SaboteurGlow" + lvl, mainTexture = _glowFrames[lvl][0], renderQueue = 2461 };
                }
            }
            return _glowMaterials[UnityEngine.Mathf.Clamp(level, 1, Sabotage.MaxLevel)];
        }

        /// <summary>
        /// Unlike CrackMask, this stops at the border instead of wrapping, so decal cracks never
        /// cross the edges.
        /// </summary>
        private static void CrackFrom(UnityEngine.Color32[] px, int size, System.Random random, float x, float y, float angle, int steps, int width)
        {
            for (int k = 0; k < steps; k++)
            {
                angle += (float)(random.NextDouble() - 0.5) * 0.9f;
                x += UnityEngine.Mathf.Cos(angle) * 3f;
                y += UnityEngine.Mathf.Sin(angle) * 3f;
                if (x < 2 || y < 2 || x > size - 4 || y > size - 4) return;
                // Trois brins côte à côte : la ligne se voit de loin.
                for (int d = 0; d < 3; d++)
                    Dot(px, size, x - UnityEngine.Mathf.Cos(angle) * d, y - UnityEngine.Mathf.Sin(angle) * d, width);
                // Branches 15% of the time, each branch one pixel thinner and half as long, so
                // width 3 goes down to 1.
                if (width > 1 && random.NextDouble() < 0.15) CrackFrom(px, size, random, x, y, angle + (random.NextDouble() < 0.5 ? 0.9f : -0.9f), steps / 2, width - 1);
            }
        }

        private static UnityEngine.Material DecalMaterial()
        {
            if (_decalMaterial != null) return _decalMaterial;
            // 128 is a power of two, which the & wrap in Dot needs.
            const int n = 128;
            var px = new UnityEngine.Color32[n * n];
            var random = new System.Random(77);
            // Trois fissures qui partent du centre du décalque.
            for (int k = 0; k < 3; k++)
                CrackFrom(px, n, random, n / 2, n / 2, (float)(random.NextDouble() * UnityEngine.Mathf.PI * 2), 18, 3);
            var mask = new bool[n * n];
            // Every pixel Dot painted has alpha 235, so any alpha above zero marks a crack pixel.
            for (int i = 0; i < mask.Length; i++) mask[i] = px[i].a > 0;
            // Les décalques s'animent comme la couche.
            _decalFrames = GlowFrames(mask, n);
            _decalMaterial = new UnityEngine.Material(UnityEngine.Shader.Find("Sprites/Default"))
            { name = "SaboteurCrackGlow", mainTexture = _decalFrames[0], renderQueue = 2461 };
            return _decalMaterial;
        }

        private static void Dot(UnityEngine.Color32[] px, int size, float x, float y, int width)
        {
            for (int gy = 0; gy < width; gy++)
                for (int gx = 0; gx < width; gx++)
                {
                    // Wraps with & (size - 1), which is only correct for power-of-two sizes.
                    int xx = ((int)x + gx) & (size - 1), yy = ((int)y + gy) & (size - 1);
                    px[yy * size + xx] = new UnityEngine.Color32(16, 13, 11, 235);
                }
        }

        private static bool FlatAround(UnityEngine.RaycastHit hit, Portal portal, float half)
        {
            UnityEngine.Vector3 n = hit.normal;
            // Two tangent axes perpendicular to the normal. Forward replaces up when the normal is
            // nearly vertical, so the cross product does not collapse to zero.
            UnityEngine.Vector3 axis = UnityEngine.Vector3.Cross(n, UnityEngine.Mathf.Abs(n.y) > 0.9f ? UnityEngine.Vector3.forward : UnityEngine.Vector3.up).normalized;
            UnityEngine.Vector3 other = UnityEngine.Vector3.Cross(n, axis);
            // The four corners lie on the diagonals, about half × √2 from the hit point.
            foreach (UnityEngine.Vector3 side in new[] { axis + other, axis - other, -axis + other, -axis - other })
            {
                // Each corner is probed from 0.3 above the surface over 0.6. A miss means there is
                // no surface under that corner.
                if (!UnityEngine.Physics.Raycast(hit.point + side * half + n * 0.3f, -n, out UnityEngine.RaycastHit near, 0.6f, ~0, UnityEngine.QueryTriggerInteraction.Ignore)) return false;
                // The corner must land on the same portal and within 3 cm of the hit plane.
                // Otherwise the spot is not flat enough.
                if (near.collider.GetComponentInParent<Portal>() != portal || UnityEngine.Mathf.Abs(UnityEngine.Vector3.Dot(near.point - hit.point, n)) > 0.03f) return false;
            }
            return true;
        }

        private static float Lerp(System.Random random, float a, float b)
        {
            // Picks a value between a and b, drawing from the given seeded generator.
            return a + (b - a) * (float)random.NextDouble();
        }

        /// <summary>Oublie la scène courante et rend au monde son apparence d'origine.</summary>
        internal static void Forget()
        {
            // Restores the looks before clearing the lists, since RestoreLooks goes through
            // FireList.
            RestoreLooks();
            // With no scene name stored, the next Scan always rebuilds.
            _scene = null;
            PortalList.Clear();
            FireList.Clear();
        }

        /// <summary>Un feu de camp : ses particules et leurs réglages d'origine.</summary>
        private sealed class Fire
        {
            /// <summary>
            /// Position of the first particle system grouped into this fire.
            /// </summary>
            public Vector3 Center;
            public readonly System.Collections.Generic.List<ParticleSystem> Particles = new System.Collections.Generic.List<ParticleSystem>();
            /// <summary>
            /// Original emission rate per particle system, aligned with Particles.
            /// </summary>
            public readonly System.Collections.Generic.List<float> Rates = new System.Collections.Generic.List<float>();
            /// <summary>
            /// Original start size per particle system, aligned with Particles.
            /// </summary>
            public readonly System.Collections.Generic.List<float> Sizes = new System.Collections.Generic.List<float>();
            /// <summary>
            /// Whether the reduced settings are applied now. ApplyLooks compares it with the state.
            /// </summary>
            public bool Smothered;
        }

        /// <summary>Ce qu'un portail montre aux autres : les modèles marqués et leur copie.</summary>
        private sealed class PortalLook
        {
            public Portal Portal;
            /// <summary>
            /// Renderers picked by FindPortalRenderers. The first one's bounds guide the decal
            /// rays.
            /// </summary>
            public readonly System.Collections.Generic.List<Renderer> Renderers = new System.Collections.Generic.List<Renderer>();
            public readonly System.Collections.Generic.List<GameObject> Decals = new System.Collections.Generic.List<GameObject>();
            /// <summary>
            /// Offset copy of the arch mesh. Null when the decal fallback is used.
            /// </summary>
            public MeshRenderer Layer;
            public MeshRenderer Glow;
            /// <summary>
            /// Set on the first build attempt, so neither the layer nor the decals are built twice.
            /// </summary>
            public bool Tried;
            /// <summary>
            /// Level last applied. Starts at 0, meaning no cracks are shown.
            /// </summary>
            public int Applied;
        }
    }
}
