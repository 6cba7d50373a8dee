/*
 * Plays multi-pose custom animations on players and keeps them in step across peers. Play and Stop
 * send a start or end action: the host broadcasts it directly, while a client asks the host, which
 * checks the request and rebroadcasts it. Every peer applies the action to the Playbacks table,
 * keyed by player index. Each frame, LateTick samples the current pose and steps through the
 * poses, and a movement rule holds still any player who has an entry.
 */
using System;
using System.Collections.Generic;
using LycansMods.Shared;
using Fusion;
using UnityEngine;

namespace LycansMod.Core
{
    // ---------------- Animations personnalisées (côté core) ----------------
    //
    // Une animation est une ou plusieurs poses : le clip qui compte est la pose
    // courante.

    /// <summary>Le mécanisme : suite de poses, requête au serveur, rediffusion
    /// réseau, et sondage côté jeu.</summary>
    static class AnimationsCore
    {
        /// <summary>
        /// Index starts at -1, so the first Advance lands on pose 0.
        /// </summary>
        private sealed class Playback
        {
            public PlayerController Player;
            public AnimationClip[] Clips;
            public int Index = -1;       // pose courante
            public float Time;           // secondes écoulées dans la pose courante
            /// <summary>
            /// A Hold that matches no index makes every pose play once, and poses after Hold play
            /// only after a stop.
            /// </summary>
            public int Hold;             // pose gardée en boucle jusqu'à l'arrêt
        }

        /// <summary>
        /// There is one entry per player index, so a new start replaces the running animation
        /// instead of queueing.
        /// </summary>
        private static readonly Dictionary<int, Playback> Playbacks = new Dictionary<int, Playback>();

        private const string RequestPlay = "core.anim.request";
        private const string RequestStop = "core.anim.requeststop";
        private const string StartAction = "core.anim.start";
        private const string EndAction = "core.anim.end";

        private const int CanMovePriority = 20;

        private static GameObject _ticker;

        // ---------------- Installation ----------------

        /// <summary>L'implémentation auprès des mods, les hooks réseau, la règle de
        /// déplacement et le sondage côté jeu.</summary>
        public static void Install()
        {
            CustomAnimations.PublishImplementation(Play, Stop,
                player => player != null && Playbacks.ContainsKey(player.Index));

            // On the host, this drops unknown hashes and repeats within RequestCooldown, then
            // rebroadcasts. Example: with requests at 1.00 s and 1.15 s, the second is ignored and
            // leaves the stored time at 1.00, so one at 1.25 s passes.
            ActionRequests.Register(RequestPlay, (player, hash, _) =>
            {
                if (player == null || ResolveId(hash) == null) return;
                float now = Time.time;
                if (LastRequest.TryGetValue(player.Index, out float previous)
                    && now - previous < RequestCooldown) return;
                LastRequest[player.Index] = now;
                ActionRequests.Broadcast(StartAction, player, hash);
            });
            ActionRequests.Register(RequestStop, (player, _, __) =>
                ActionRequests.Broadcast(EndAction, player, 0));
            // An unknown hash resolves to null, which StartLocal ignores.
            ActionRequests.Register(StartAction, (player, hash, _) => StartLocal(player, ResolveId(hash)));
            ActionRequests.Register(EndAction, (player, _, __) => StopLocal(player));

            // Deny applies while an entry exists, including during the closing poses that play
            // after a stop.
            CanMoveRules.Decide(CanMovePriority, "mod_core (animations)",
                player => Playbacks.ContainsKey(player.Index)
                    ? CanMoveDecision.Deny
                    : CanMoveDecision.NoOpinion);

            // Le sondage tourne depuis un objet gardé entre les scènes, créé une
            // seule fois.
            On.GameManager.Spawned += (orig, self) =>
            {
                orig(self);
                if (_ticker == null)
                {
                    _ticker = new GameObject("LycansAnimationsTicker");
                    UnityEngine.Object.DontDestroyOnLoad(_ticker);
                    _ticker.AddComponent<AnimationsTicker>();
                }
            };
        }

        /// <summary>L'hôte est autoritaire. Un client requiert.</summary>
        private static bool IsHost() =>
            GameManager.Instance?.Runner != null && GameManager.Instance.Runner.IsServer;

        /// <summary>
        /// The host skips the request step, so its own calls bypass the cooldown check.
        /// </summary>
        private static void Play(PlayerController player, string id)
        {
            if (!CustomAnimations.Definitions().ContainsKey(id))
            {
                Log.Warning("[Animations] Animation inconnue : " + id);
                return;
            }
            int hash = ModProposals.Hash(id);
            if (IsHost()) ActionRequests.Broadcast(StartAction, player, hash);
            else ActionRequests.Request(RequestPlay, player, hash);
        }

        private static void Stop(PlayerController player)
        {
            if (IsHost()) ActionRequests.Broadcast(EndAction, player, 0);
            else ActionRequests.Request(RequestStop, player, 0);
        }

        private const float RequestCooldown = 0.2f;
        private static readonly Dictionary<int, float> LastRequest = new Dictionary<int, float>();

        /// <summary>Retrouve l'id d'après son hachage sur le fil.</summary>
        private static string ResolveId(int hash)
        {
            // This is a linear scan, and if two ids share a hash, the first one met in enumeration
            // order wins.
            foreach (string id in CustomAnimations.Definitions().Keys)
                if (ModProposals.Hash(id) == hash) return id;
            return null;
        }

        private static void StartLocal(PlayerController player, string id)
        {
            if (player == null || id == null
                || !CustomAnimations.Definitions().TryGetValue(id, out var animation)) return;
            // Element 0 of the definition is the clip array and element 1 is the held pose index.
            var playback = new Playback { Player = player, Clips = (AnimationClip[])animation[0], Hold = (int)animation[1] };
            Playbacks[player.Index] = playback;
            Advance(playback);
        }

        private static void StopLocal(PlayerController player)
        {
            if (player == null || !Playbacks.TryGetValue(player.Index, out var playback)) return;
            // A stop during the held pose, when poses remain after it, plays the closing poses
            // instead of cutting, and LateTick removes the entry after the last one. Example: with
            // 3 poses and Hold 1, a stop in pose 1 moves to pose 2; a stop in pose 0, or with Hold
            // 2, removes the entry at once.
            if (playback.Index == playback.Hold && playback.Index < playback.Clips.Length - 1)
            {
                Advance(playback);
                return;
            }
            Playbacks.Remove(player.Index);
        }

        /// <summary>
        /// Returns true once Index is past the last clip, which means the playback is over.
        /// </summary>
        private static bool Advance(Playback playback)
        {
            playback.Index++;
            playback.Time = 0f;
            return playback.Index >= playback.Clips.Length;
        }

        // ---------------- Sondage des poses ----------------

        /// <summary>Dans LateUpdate, après l'Animator du jeu : son état est écrasé.</summary>
        internal static void LateTick()
        {
            if (Playbacks.Count == 0) return;
            // Removal waits until after the loop, because editing Playbacks during enumeration
            // throws.
            List<int> finished = null;
            float delta = Time.deltaTime;
            foreach (var pair in Playbacks)
            {
                var playback = pair.Value;
                var animator = playback.Player != null ? playback.Player.villagerAnimator : null;
                if (animator == null)
                {
                    NoteFinished(ref finished, pair.Key);
                    continue;
                }
                var clip = playback.Clips[playback.Index];
                // The pose is sampled before Time moves, so a frame shows the time reached on the
                // previous frame.
                clip.SampleAnimation(animator.gameObject, playback.Time);
                // Le même clip est aussi appliqué aux modèles de skin fournis par les mods.
                foreach (var provider in CustomAnimations.Animators().Values)
                {
                    Animator skin = null;
                    // A failing provider is logged and skipped, and the other providers still
                    // apply the pose.
                    try { skin = provider(playback.Player); }
                    catch (Exception ex) { Log.Error("[Animations] Modèle de skin en erreur : " + ex.Message); }
                    if (skin != null) clip.SampleAnimation(skin.gameObject, playback.Time);
                }

                if (playback.Index == playback.Hold)
                {
                    // The held pose loops: with length 1.0, time 0.9 and delta 0.2, time wraps to
                    // 0.1. A near-zero length keeps time at 0 instead of wrapping by it.
                    playback.Time = clip.length > 0.0001f ? (playback.Time + delta) % clip.length : 0f;
                }
                else if ((playback.Time += delta) >= clip.length)
                {
                    // Other poses play once and the overshoot is dropped, so 0.9 + 0.2 against
                    // length 1.0 starts the next pose at 0. Moving past the last pose ends the
                    // entry.
                    if (Advance(playback)) NoteFinished(ref finished, pair.Key);
                }
            }
            if (finished != null)
                foreach (int number in finished) Playbacks.Remove(number);
        }

        /// <summary>
        /// The list is created on first use, so frames where nothing ends allocate nothing.
        /// </summary>
        private static void NoteFinished(ref List<int> finished, int number)
        {
            (finished ?? (finished = new List<int>())).Add(number);
        }
    }

    internal sealed class AnimationsTicker : MonoBehaviour
    {
        private void LateUpdate() => AnimationsCore.LateTick();
    }
}
