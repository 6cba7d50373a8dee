using System.Linq;
using LycansMods.Shared;

namespace LycansMod.Core;

/// <summary>
/// Conditions de victoire : seuls les joueurs encore vivants comptent pour les deux camps.
/// La décision revient à VictoryRules, puis au jeu.
///
/// Commandes d'administration pour faire tomber la nuit, faire venir l'aube, terminer le vote
/// ou forcer une victoire (Administration → Partie).
/// </summary>
internal static class EndGameCore
{
    public static void Install()
    {
        // Vérification de fin de partie.
        On.GameManager.CheckForEndGame += (orig, self) =>
        {
            // Unstarted, finished or battle-royale games keep the game's own check.
            if (!self.IsStarted || self.IsFinished || self.BattleRoyale)
            {
                orig(self);
                return;
            }

            // Dead players are excluded from both sides. Everyone alive who is not a Werewolf
            // counts for the village.
            var players = PlayerRegistry.Where(p => p != null && !p.IsDead).ToList();
            var wolves = players.Count(p => p.Role == PlayerController.PlayerRole.Wolf);
            Apply(self.Runner, VictoryRules.Run(false, wolves, players.Count - wolves), () => orig(self));
        };

        // Fin au score maximal.
        On.GameManager.OnScoreChanged += (orig, changed) =>
        {
            var gm = changed.Behaviour;
            // Only the state authority ends the game at maximum score; every other case goes to
            // the original handler.
            if (gm == null || !gm.HasStateAuthority || gm.Score < gm.MaxScore || gm.IsFinished || gm.BattleRoyale)
            {
                orig(changed);
                return;
            }

            // The original handler is skipped on this path, so the score display is refreshed here
            // before the game ends.
            GameManager.Instance.gameUI.UpdateScore();
            var players = PlayerRegistry.Where(p => p != null && !p.IsDead).ToList();
            var wolves = players.Count(p => p.Role == PlayerController.PlayerRole.Wolf);
            Apply(gm.Runner, VictoryRules.Run(true, wolves, players.Count - wolves),
                  () => GameManager.Rpc_EndGame(gm.Runner, false));
        };

        AdminCommands.Register("Partie", "Faire tomber la nuit", GamePhases.Transition, () => GamePhases.CanStartNight);
        AdminCommands.Register("Partie", "Faire venir l'aube (puis meeting)", GamePhases.Transition, () => GamePhases.CanStartDawn);
        AdminCommands.Register("Partie", "Terminer le vote", GamePhases.EndVote, () => GamePhases.CanEndVote);
        AdminCommands.Register("Partie", "Victoire du village", () => End(false), CanEnd);
        AdminCommands.Register("Partie", "Victoire des loups", () => End(true), CanEnd);
    }

    private static void Apply(Fusion.NetworkRunner runner, int decision, System.Action vanilla)
    {
        // Decision 1 returns without calling the game's check, so the game cannot end on its own.
        // Any code other than 1 to 3 falls back to the game's behaviour.
        switch (decision)
        {
            case 1: // pas de fin
                return;
            case 2: // victoire du village
                GameManager.Rpc_EndGame(runner, false);
                break;
            case 3: // victoire des loups
                GameManager.Rpc_EndGame(runner, true);
                break;
            default:
                vanilla();
                break;
        }
    }

    private static bool CanEnd()
    {
        var gm = GameManager.Instance;
        // Forced wins and their menu entries are limited to the server while a game is running and
        // not finished.
        return gm != null && gm.Runner != null && gm.Runner.IsServer && gm.IsStarted && !gm.IsFinished;
    }

    private static void End(bool wolfWin)
    {
        // The condition is checked again, because it may have changed since the menu entry was
        // enabled.
        if (!CanEnd())
        {
            return;
        }

        Log.Info($"[EndGame] Victoire forcée par l'admin : {(wolfWin ? "loups" : "village")}.");
        GameManager.Rpc_EndGame(GameManager.Instance.Runner, wolfWin);
    }
}
