using System;
using UnityEngine;

namespace LycansMods.Shared;

/// <summary>État d'une proposition de vote.</summary>
public enum ProposalStatus { Empty, PendingHost, Voting, Accepted, Rejected }

/// <summary>Type d'un réglage exposé par un mod dans le panneau de configuration partagé.</summary>
public enum ModConfigFieldType { Bool, Int, Float, Choice }

/// <summary>Verdict d'une garde de déplacement : aucun avis, autorisé ou refusé.</summary>
public enum CanMoveDecision { NoOpinion, Allow, Deny }

/// <summary>
/// Before is 0, so an unset HookPhase field defaults to Before.
/// </summary>
public enum HookPhase { Before, After }
