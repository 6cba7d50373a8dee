/*
 * Three-way movement answer: no opinion, allow or deny.
 */
namespace LycansMods.Shared
{
    public enum CanMoveDecision { NoOpinion, Allow, Deny }
}
