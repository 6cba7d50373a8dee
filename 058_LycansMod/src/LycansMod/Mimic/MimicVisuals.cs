/*
 * Draws mimicked chests on each client. Every LateUpdate walks the chest indices from ChestHooks,
 * capped at 32 to match the width of the network mask. For each chest it either advances a running
 * bite lunge or twitches the lid of a live mimic, then shows or hides teeth, eyes and growls. Bite
 * records one Attack per chest in a static table, and Animate plays it frame by frame until it
 * removes itself. Teeth, tongue and eyes are built lazily once per chest and cached, then only
 * toggled. A static hurt timestamp set by Bite drives both the camera shake and the red screen
 * flash.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using LycansMods.Shared;
using Log = LycansMods.Shared.Log;

namespace LycansMod.Mimic
{
    /// <summary>
    /// Everything a mimicked chest wears. LateUpdate so the chest's own animation
    /// has already run and does not cancel what is done here.
    /// </summary>
    internal sealed class MimicVisuals : MonoBehaviour
    {
        /// <summary>Forces a debug line half a second from now.</summary>
        internal static void DebugSoon() { _nextDebug = Time.unscaledTime + 0.5f; _forceDebug = true; }

        /// <summary>
        /// Logs the mimic state every five seconds while a mimic exists, or once when forced.
        /// </summary>
        private static void DebugLog(MimicState state, bool valid)
        {
            // This return comes before the timer restarts, so every call before the deadline is a
            // no-op, forced ones included until their half second is up.
            if (Time.unscaledTime < _nextDebug) return;
            // An invalid network state counts as no mimics, and the state is not read at all in
            // that case.
            int mask = valid ? state.Mask : 0;
            // The timer is pushed even when nothing gets logged, so after a check that finds no
            // mimics the next look is five seconds away.
            _nextDebug = Time.unscaledTime + 5f;
            // Only the forced flag lets an empty mask produce a line.
            if (mask == 0 && !_forceDebug) return;
            _forceDebug = false;
            StringBuilder text = new StringBuilder();
            text.Append("[Mimic][Debug] actif=").Append(Plugin.Enabled)
                .Append(", état réseau=").Append(valid)
                .Append(", masque=").Append(System.Convert.ToString(mask, 2))
                .Append(", coffres=").Append(ChestHooks.Count)
                .Append(", nuit=").Append(IsNight())
                .Append(", attaques en cours=").Append(Attacks.Count);
            // This is bounded by both the chest count and the 32 mask bits, the same range IsMimic
            // accepts.
            for (int i = 0; i < ChestHooks.Count && i < 32; i++)
            {
                if ((mask & (1 << i)) == 0) continue;
                // The chest number is printed 1-based.
                text.Append("\n  Mimic coffre #").Append(i + 1)
                    .Append(" : modèle=").Append(ChestHooks.Root(i) != null)
                    .Append(", couvercle=").Append(ChestHooks.Lid(i) != null)
                    .Append(", ouvert=").Append(ChestHooks.IsOpen(i))
                    .Append(", position=").Append(ChestHooks.Position(i));
            }
            Log.Info(text.ToString());
        }

        /// <summary>
        /// Seconds into an attack at which the Chomps counter advances. The first entry also times
        /// the local camera shake.
        /// </summary>
        private static readonly float[] ChompTimes = { 0.55f, 0.8f, 1.05f };
        /// <summary>
        /// Matches the phase boundaries in Animate: 0.25, 0.45 and 1.2, plus the 0.4 s settle, ends
        /// at 1.6.
        /// </summary>
        private const float AttackSeconds = 1.6f;

        /// <summary>What an attack remembers about itself between frames.</summary>
        private sealed class Attack
        {
            /// <summary>
            /// Time.time at the bite. Animate measures every phase from here.
            /// </summary>
            public float Start;
            /// <summary>
            /// Player index of the victim, or -1 when the bite had no victim.
            /// </summary>
            public int Victim;
            /// <summary>
            /// Pose at the bite. The lunge is an offset from it, and it is restored exactly when
            /// the attack ends.
            /// </summary>
            public Vector3 RootPos;
            public Quaternion RootRot;
            /// <summary>
            /// A horizontal unit direction to lunge along.
            /// </summary>
            public Vector3 Toward;
            /// <summary>
            /// Furthest the chest slides, in world units. The per-frame reach curve scales it.
            /// </summary>
            public float Reach;
            public int Chomps;
            /// <summary>
            /// Makes the roar play only once per attack.
            /// </summary>
            public bool Roared;
        }

        /// <summary>
        /// Keyed by chest index, so a chest has at most one attack and a new bite replaces the
        /// running one.
        /// </summary>
        private static readonly Dictionary<int, Attack> Attacks = new Dictionary<int, Attack>();

        /// <summary>
        /// A player caught in the jaws: starts the chest's lunge toward the victim.
        /// </summary>
        internal static void Bite(int chest, PlayerController victim)
        {
            Transform root = ChestHooks.Root(chest);
            // Without a model transform no attack is recorded at all.
            if (root == null) return;
            Attack attack = new Attack
            {
                Start = Time.time,
                Victim = victim != null ? victim.Index : -1,
                RootPos = root.position,
                RootRot = root.rotation
            };
            Vector3 toward = victim != null
                ? victim.transform.position - root.position
                : root.forward;
            // Flattened so the lunge never tilts up or down toward the victim.
            toward.y = 0f;
            // Below 0.1 units of horizontal distance the direction is unreliable, so the chest's
            // forward is used instead.
            attack.Toward = toward.sqrMagnitude > 0.01f ? toward.normalized : root.forward;
            // The chest stops about 0.7 short of the victim, capped at 0.9. A victim 1.2 away
            // gives 0.5, one 3 away gives 0.9, and one within 0.7 gives 0.
            attack.Reach = victim != null ? Mathf.Clamp(toward.magnitude - 0.7f, 0f, 0.9f) : 0.5f;
            Attacks[chest] = attack;
            // The camera shakes the moment the jaws connect, not when the message is read.
            if (victim != null && victim == PlayerController.Local) _hurtAt = Time.time + ChompTimes[0];
        }

        private void LateUpdate()
        {
            MimicState state = Plugin.State;
            // The networked state is only trusted once its object exists and is valid.
            bool valid = state != null && state.Object != null && state.Object.IsValid;
            bool night = IsNight();
            PlayerController local = PlayerController.Local;
            int count = ChestHooks.Count;
            for (int i = 0; i < count && i < 32; i++)
            {
                Transform lid = ChestHooks.Lid(i);
                Transform root = ChestHooks.Root(i);
                // A chest counts as live only if the mod is enabled, the state is valid, its mask
                // bit is set and it is not open.
                bool live = valid && Plugin.Enabled && state.IsMimic(i) && !ChestHooks.IsOpen(i);
                // The lunge outranks the idle shudder.
                bool attacking = Attacks.TryGetValue(i, out Attack attack);
                // When the root is missing, an attack is neither advanced nor dropped, and
                // attacking stays true.
                if (attacking && root != null)
                    attacking = Animate(i, attack, root, lid);
                else if (live && lid != null)
                {
                    // Sin cubed and clamped at zero keeps the lid still for half of each roughly
                    // 4.8 s cycle, then gives a short peak of up to 5 degrees. The per-chest
                    // offset desynchronises neighbouring chests.
                    float twitch = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Time.time * 1.3f + i * 1.7f)), 3f);
                    // Applied on top of the lid's current rotation, so it depends on the lid being
                    // reset earlier in the frame. Otherwise the offset would accumulate.
                    lid.localRotation = lid.localRotation * Quaternion.Euler(-5f * twitch, 0f, 0f);
                }
                // Also runs on the frame Animate finishes, so the teeth vanish as the pose snaps
                // back.
                if (!attacking) ShowJaws(i, root, lid, false, 0f);
                // Eyes show throughout an attack in any lighting, but a live, idle mimic only
                // shows them at night.
                Eyes(i, attacking || (live && night));
                if (live && !attacking && local != null) Growl(i, local);
            }
            // Both calls run once per frame after the chest loop, not once per chest.
            HurtCamera(local);
            DebugLog(state, valid);
        }

        private bool Animate(int c, Attack a, Transform root, Transform lid)
        {
            // Seconds since the bite, in scaled game time.
            float t = Time.time - a.Start;
            Vector3 mouth = a.RootPos + Vector3.up * 0.5f;
            // Sounds on the first animated frame, 0.5 above the original root position rather than
            // the moving one.
            if (!a.Roared) { a.Roared = true; AudioManager.PlayPosition("MIMIC_ROAR", mouth, AudioManager.MixerTarget.SFX, 30f, 1f); }
            while (a.Chomps < ChompTimes.Length && t >= ChompTimes[a.Chomps]) a.Chomps++;
            // The pose is restored before the entry is removed. The false return lets LateUpdate
            // hide the jaws on this same frame.
            if (t >= AttackSeconds)
            {
                root.SetPositionAndRotation(a.RootPos, a.RootRot);
                Attacks.Remove(c);
                return false;
            }

            // Up, out, three chomps, then settling back — each phase is its own curve.
            float lidAngle, reach, lean, raise = 0f, tongueOut = 0f;
            // Rear-up phase, 0 to 0.25 s: the lid eases open to 75 degrees while the chest leans
            // back to -12 and lifts 0.08.
            if (t < 0.25f)
            {
                float k = t / 0.25f;
                lidAngle = Mathf.SmoothStep(0f, 75f, k);
                reach = 0f;
                lean = -12f * k;
                raise = 0.08f * k;
            }
            else if (t < 0.45f)
            {
                // Lunge phase, 0.25 to 0.45 s: reach eases from 0 to 1 and the hop arcs up to 0.38
                // at its midpoint. Lean swings from -12 to 10 and the tongue extends.
                float k = (t - 0.25f) / 0.2f;
                lidAngle = 75f;
                reach = Mathf.SmoothStep(0f, 1f, k);
                raise = 0.08f + Mathf.Sin(k * Mathf.PI) * 0.3f;
                lean = Mathf.Lerp(-12f, 10f, k);
                tongueOut = k;
            }
            else if (t < 1.2f)
            {
                float k = (t - 0.45f) / 0.75f;
                // The absolute cosine over three half-turns snaps the lid from 75 down to 8 three
                // times, at about 0.575, 0.825 and 1.075 s.
                lidAngle = 8f + 67f * Mathf.Abs(Mathf.Cos(k * Mathf.PI * 3f));
                reach = 1f;
                lean = 10f;
                // The tongue retracts linearly across the chomping.
                tongueOut = 1f - k;
            }
            else
            {
                // Settle phase, 1.2 to 1.6 s: lid, reach and lean all ease back to rest.
                float k = (t - 1.2f) / 0.4f;
                lidAngle = Mathf.Lerp(8f, 0f, k);
                reach = 1f - Mathf.SmoothStep(0f, 1f, k);
                lean = Mathf.Lerp(10f, 0f, k);
            }

            // The lunge offset is the victim-based Reach times the phase curve. A small random
            // shake of up to 0.035 is added only while chomping.
            root.position = a.RootPos + a.Toward * (a.Reach * reach)
                + Vector3.up * raise
                + (t >= 0.45f && t < 1.2f ? Random.insideUnitSphere * 0.035f : Vector3.zero);
            Quaternion face = Quaternion.LookRotation(a.Toward, Vector3.up);
            // The turn toward the victim ramps from 0 to 1 over the first 0.25 s and holds until
            // 1.2. It then falls back to 0 at 1.6, so t = 1.4 gives half. Lean is applied
            // afterwards around the chest's own X axis.
            root.rotation = Quaternion.Slerp(a.RootRot, face, Mathf.Min(1f, t / 0.25f) * (t < 1.2f ? 1f : 1f - (t - 1.2f) / 0.4f))
                * Quaternion.Euler(lean, 0f, 0f);

            // Negative X opens the lid. This is composed onto the current rotation, the same as
            // the idle twitch.
            if (lid != null) lid.localRotation = lid.localRotation * Quaternion.Euler(-lidAngle, 0f, 0f);
            ShowJaws(c, root, lid, true, tongueOut);
            return true;
        }

        /// <summary>
        /// Eye groups per chest index, built on first show and then only toggled.
        /// </summary>
        private readonly Dictionary<int, GameObject> _eyes = new Dictionary<int, GameObject>();

        private void ShowJaws(int c, Transform root, Transform lid, bool show, float tongue)
        {
            _jaws.TryGetValue(c, out Jaws jaws);
            // Hiding never builds anything, so chests that never attack get no jaws.
            if (!show) { if (jaws != null) { jaws.Upper.SetActive(false); jaws.Lower.SetActive(false); jaws.Tongue.SetActive(false); } return; }
            if (root == null) return;
            // Built once per chest and reused by every later attack.
            if (jaws == null) _jaws[c] = jaws = BuildJaws(root, lid);
            jaws.Upper.SetActive(true);
            jaws.Lower.SetActive(true);
            // Below 0.02 the tongue is hidden. Its Z scale never drops under 0.05, which avoids a
            // zero scale.
            jaws.Tongue.SetActive(tongue > 0.02f);
            // Scaling the pivot along Z stretches the tongue outward from the mouth line.
            jaws.Tongue.transform.localScale = new Vector3(1f, 1f, Mathf.Max(0.05f, tongue));
        }

        /// <summary>
        /// Two rows of teeth and a tongue, sized off the chest rather than guessed.
        /// The upper row rides the lid, so nothing floats mid-attack.
        /// </summary>
        private static Jaws BuildJaws(Transform root, Transform lid)
        {
            // Dimensions come from the first box collider under the chest, inactive ones included.
            // Without one, a 1 by 0.8 by 0.6 box is assumed.
            BoxCollider box = root.GetComponentInChildren<BoxCollider>(true);
            Vector3 center = box != null ? box.center : new Vector3(0f, 0.4f, 0f);
            Vector3 size = box != null ? box.size : new Vector3(1f, 0.8f, 0.6f);
            // The mouth line is the lid pivot's height in chest space. Without a lid, it is 15% of
            // the height above the centre.
            float mouth = lid != null ? root.InverseTransformPoint(lid.position).y : center.y + size.y * 0.15f;
            // Teeth sit 42% of the depth in front of the centre, just inside the front face. With
            // the fallback box that is 0.252.
            float inner = center.z + size.z * 0.42f;

            // Materials are static and shared by every chest's teeth, so each is created once per
            // session.
            if (_toothMaterial == null)
            {
                _toothMaterial = new Material(Shader.Find("Sprites/Default")) { color = new Color(0.95f, 0.92f, 0.82f) };
            }
            if (_tongueMaterial == null)
            {
                _tongueMaterial = new Material(Shader.Find("Sprites/Default")) { color = new Color(0.75f, 0.08f, 0.12f) };
            }

            Jaws jaws = new Jaws
            {
                Lower = Row(root, "MimicTeethLower", center.x, size.x, mouth, inner, 1f),
                Upper = Row(root, "MimicTeethUpper", center.x, size.x, mouth, inner, -1f)
            };
            // Reparented keeping its world pose, so the upper row swings with the lid.
            if (lid != null) jaws.Upper.transform.SetParent(lid, true);

            GameObject tongueRoot = new GameObject("MimicTongue");
            tongueRoot.transform.SetParent(root, false);
            // The tongue pivot sits on the mouth line, 0.02 lower, at the chest's centre depth.
            tongueRoot.transform.localPosition = new Vector3(center.x, mouth - 0.02f, center.z);
            GameObject tongue = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            // The collider is removed so the decoration cannot block players or raycasts.
            Object.Destroy(tongue.GetComponent<Collider>());
            tongue.transform.SetParent(tongueRoot.transform, false);
            tongue.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            tongue.transform.localScale = new Vector3(0.16f, 0.45f, 0.04f);
            // The capsule is 2 units tall by default, so a Y scale of 0.45 makes it 0.9 long.
            // Rotated onto Z and shifted 0.45, its back end sits on the pivot, so the tongue grows
            // forward from there.
            tongue.transform.localPosition = new Vector3(0f, 0f, 0.45f);
            Prepare(tongue, _tongueMaterial);
            jaws.Tongue = tongueRoot;
            return jaws;
        }

        private static GameObject Row(Transform root, string name, float cx, float width, float y, float z, float dir)
        {
            GameObject row = new GameObject(name);
            row.transform.SetParent(root, false);
            // Seven teeth span 80% of the width. With a width of 1 centred at 0 they sit from -0.4
            // to 0.4, 0.133 apart.
            int count = 7;
            for (int n = 0; n < count; n++)
            {
                GameObject tooth = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(tooth.GetComponent<Collider>());
                tooth.transform.SetParent(row.transform, false);
                float x = cx + (n / (count - 1f) - 0.5f) * width * 0.8f;
                // Even-numbered teeth are tall and odd ones short, alternating along the row.
                float height = n % 2 == 0 ? 0.11f : 0.07f;
                // The dir argument pushes the lower row up and the upper row down, so the points
                // meet across the mouth line.
                tooth.transform.localPosition = new Vector3(x, y + dir * height * 0.35f, z);
                // A cube turned 45 degrees presents a diamond, so each tooth shows a point.
                tooth.transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
                tooth.transform.localScale = new Vector3(height * 0.55f, height * 0.55f, 0.03f);
                Prepare(tooth, _toothMaterial);
            }
            return row;
        }

        private static void Prepare(GameObject go, Material material)
        {
            // Primitive objects always carry a renderer, which is the only kind passed here.
            Renderer renderer = go.GetComponent<Renderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>
        /// Per-chest time of the next allowed growl. A chest with no entry growls on first
        /// approach.
        /// </summary>
        private readonly Dictionary<int, float> _nextGrowl = new Dictionary<int, float>();

        private void Growl(int c, PlayerController local)
        {
            // The chest's mouth, where its lid would be — hung above the mesh origin.
            Vector3 mouth = ChestHooks.Position(c) + Vector3.up * 0.5f;
            // Only growls when the local player is within 6 units of the mouth point.
            if (Vector3.Distance(local.transform.position, mouth) > 6f) return;
            if (_nextGrowl.TryGetValue(c, out float next) && Time.time < next) return;
            // The next growl is rescheduled 3.5 to 6.5 s out, randomised so several chests do not
            // pulse together.
            _nextGrowl[c] = Time.time + Random.Range(3.5f, 6.5f);
            AudioManager.PlayPosition("MIMIC_GROWL", mouth, AudioManager.MixerTarget.SFX, 8f, 0.35f);
        }

        private static void HurtCamera(PlayerController local)
        {
            // A bite, not a punch: the shake fades out over most of a second.
            float since = Time.time - _hurtAt;
            // Negative since means the chomp moment set by Bite has not arrived yet.
            if (local == null || since < 0f || since > 0.8f) return;
            Camera cam = local.LocalCameraHandler != null
                ? local.LocalCameraHandler.LocalCamera
                : null;
            // The amplitude fades linearly from 0.08 to 0 over 0.8 s, so it is 0.04 at 0.4 s.
            if (cam != null) cam.transform.position += Random.insideUnitSphere * 0.08f * (1f - since / 0.8f);
        }

        /// <summary>Red flare at the bite, sold the same frame the camera shakes.</summary>
        private void OnGUI()
        {
            float since = Time.time - _hurtAt;
            // The flash lasts one second, slightly outliving the shake.
            if (since < 0f || since > 1f) return;
            // Alpha fades from 0.45 to 0 over that second.
            GUI.color = new Color(0.7f, 0f, 0f, 0.45f * (1f - since));
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            // Resets the global GUI tint so other OnGUI drawing is unaffected.
            GUI.color = Color.white;
        }

        /// <summary>
        /// Starts far in the past so neither the shake nor the flash shows before the first bite.
        /// </summary>
        private static float _hurtAt = -10f;

        private static float _nextDebug;
        /// <summary>
        /// Set by DebugSoon and cleared after one logged line.
        /// </summary>
        private static bool _forceDebug;
        private static Material _eyeMaterial;
        private static Material _toothMaterial;
        private static Material _tongueMaterial;

        private readonly Dictionary<int, Jaws> _jaws = new Dictionary<int, Jaws>();

        private sealed class Jaws
        {
            public GameObject Upper;
            public GameObject Lower;
            public GameObject Tongue;
        }

        private void Eyes(int chest, bool show)
        {
            _eyes.TryGetValue(chest, out GameObject eyes);
            if (!show)
            {
                if (eyes != null) eyes.SetActive(false);
                return;
            }
            Transform root = ChestHooks.Root(chest);
            if (root == null) return;
            if (eyes == null) _eyes[chest] = eyes = BuildEyes(root);
            // A chest with a missing root stays uncached, so the build is retried on later frames.
            if (eyes == null) return;
            // They blink out of phase with each other, or they read as one lamp.
            float blinkPhase = Mathf.Repeat(Time.time + chest * 0.9f, 4.3f);
            // Toggling the group's active state is the whole blink. Nothing is rebuilt.
            eyes.SetActive(blinkPhase >= 0.15f);
        }

        /// <summary>
        /// Two yellow discs above the lid line — parented under the chest so they
        /// ride whatever scale the prefab comes in at, and landed on the front
        /// face off its own box collider.
        /// </summary>
        private static GameObject BuildEyes(Transform root)
        {
            BoxCollider box = root.GetComponentInChildren<BoxCollider>(true);
            Vector3 center = box != null ? box.center : new Vector3(0f, 0.4f, 0f);
            Vector3 size = box != null ? box.size : new Vector3(1f, 0.8f, 0.6f);

            if (_eyeMaterial == null)
            {
                _eyeMaterial = new Material(Shader.Find("Sprites/Default"))
                {
                    color = new Color(1f, 0.85f, 0.15f, 1f)
                };
            }

            GameObject group = new GameObject("MimicEyes");
            group.transform.SetParent(root, false);
            foreach (float side in new[] { -1f, 1f })
            {
                GameObject eye = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Object.Destroy(eye.GetComponent<Collider>());
                eye.transform.SetParent(group.transform, false);
                // The eyes sit 13% of the width either side of centre and 22% of the height above
                // it. They are pushed 0.01 past the front face so they do not clip into it.
                eye.transform.localPosition = new Vector3(
                    center.x + side * size.x * 0.13f,
                    center.y + size.y * 0.22f,
                    center.z + size.z * 0.5f + 0.01f);
                eye.transform.localScale = new Vector3(0.07f, 0.035f, 0.02f);
                Prepare(eye, _eyeMaterial);
            }
            return group;
        }

        private static bool IsNight()
        {
            LightingManager lighting = GameManager.LightingManager;
            // Reads as day whenever the lighting manager or its network object is not ready.
            return lighting != null && lighting.Object != null && lighting.Object.IsValid && lighting.IsNight;
        }

        /// <summary>The chest the local player is looking at, -1 for none.</summary>
        internal static int LookedChest()
        {
            PlayerController local = PlayerController.Local;
            // Falls back to Camera.main when the local player has no camera of its own.
            Camera cam = local != null && local.LocalCameraHandler != null && local.LocalCameraHandler.LocalCamera != null
                ? local.LocalCameraHandler.LocalCamera
                : Camera.main;
            if (cam == null) return -1;
            int best = -1;
            // Chests outside a 15 degree cone around the view direction are ignored.
            float bestAngle = 15f;
            for (int i = 0; i < ChestHooks.Count; i++)
            {
                // Aims at 0.4 above the chest origin, roughly its middle.
                Vector3 to = ChestHooks.Position(i) + Vector3.up * 0.4f - cam.transform.position;
                float angle = Vector3.Angle(cam.transform.forward, to);
                // The smallest angle within 60 units wins. On an exact tie the earlier index is
                // kept.
                if (to.magnitude < 60f && angle < bestAngle) { bestAngle = angle; best = i; }
            }
            return best;
        }
    }
}
