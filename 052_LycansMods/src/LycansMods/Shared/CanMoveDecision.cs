/*
 * A three-way answer in which NoOpinion, the zero default, neither allows nor denies.
 */
#nullable enable
namespace LycansMods.Shared;

public enum CanMoveDecision
{
    NoOpinion = 0,
    Allow = 1,
    Deny = 2,
}
