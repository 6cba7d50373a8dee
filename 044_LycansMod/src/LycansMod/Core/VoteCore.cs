/*
 * Replaces GameManager.EndVote with a weighted tally that runs through the shared hook pipeline. A
 * before hook returning true takes over the whole step, and then only the after hooks run.
 * Otherwise, each living voter adds its weight from data["weights"] (1 by default) to its target's
 * total. A unique highest total is killed and stored in data["eliminated"], and the game returns
 * to Play after one second unless it is finished.
 */
using System.Collections.Generic;
using LycansMods.Shared;

namespace LycansMod.Core
{
    /// <summary>
    /// Fin du vote : remplace GameManager.EndVote. Hooks avant / après (data.weights, un dictionnaire
    /// playerRef → poids du vote ; 1 par défaut). Le joueur qui a le plus de voix est éliminé ; en cas
    /// d'égalité, personne.
    /// </summary>
    internal static class VoteCore
    {
        public static void Install()
        {
            On.GameManager.EndVote += (orig, self) =>
            {
                var data = VoteRules.NewData();
                if (HookPipeline.RunBefore("GameManager.EndVote", data)) { HookPipeline.RunAfter("GameManager.EndVote", data); return; }
                var weights = (Dictionary<int, int>)data["weights"];
                var tally = new Dictionary<int, int>(); // playerRef voté → total des voix
                PlayerRegistry.ForEach(p =>
                {
                    // Dead players and players whose IdVoted is -1 are skipped.
                    if (p == null || p.IsDead || p.IdVoted == -1) return;
                    int weight = weights.TryGetValue(p.Ref.PlayerId, out var w) ? w : 1;
                    tally[p.IdVoted] = (tally.TryGetValue(p.IdVoted, out var cur) ? cur : 0) + weight;
                });
                int mostVoted = -1, best = 0;
                foreach (var kv in tally)
                {
                    // A tie with the current best sets the marker -3, but a later higher total
                    // still overrides it: totals 3, 3, 2 give nobody, while 3, 3, 4 give the
                    // player with 4.
                    if (kv.Value > best) { best = kv.Value; mostVoted = kv.Key; }
                    else if (kv.Value == best) mostVoted = -3; // égalité → personne
                }
                if (mostVoted >= 0)
                {
                    PlayerController eliminated = null;
                    PlayerRegistry.ForEach(p => { if (eliminated == null && p != null && p.Ref.PlayerId == mostVoted) eliminated = p; });
                    if (eliminated != null)
                    {
                        GameManager.Rpc_BroadcastFollowSound(self.Runner, "PUNCH", eliminated.transform.position, 50f, 0.8f);
                        eliminated.Rpc_Kill(Fusion.PlayerRef.None);
                        GameManager.Rpc_DisplayDeadPlayers(self.Runner);
                        data["eliminated"] = eliminated;
                    }
                }
                // This is scheduled even when nobody is eliminated, and the after hooks then see
                // data without an "eliminated" entry.
                if (!self.IsFinished) GameManager.State.Server_DelaySetState(GameState.EGameState.Play, 1f);
                HookPipeline.RunAfter("GameManager.EndVote", data);
            };
        }
    }
}
