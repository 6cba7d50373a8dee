using System;
using System.Collections.Generic;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Appui sur « interagir » (<c>PlayerController.Interact</c>), sur chaque machine qui simule le
    /// joueur. data = { player, primary, target, cancel } — target : l'objet visé par le joueur.
    /// Une règle qui prend l'appui (<see cref="InteractContext.Handled"/>) arrête les suivantes et
    /// l'interaction du jeu ; la demande réseau, elle, ne part que d'une machine
    /// (<see cref="ActionRequests.ShouldSendFrom"/>).
    /// </summary>
    public sealed class InteractContext
    {
        private readonly IDictionary<string, object> _data;

        internal InteractContext(IDictionary<string, object> data)
        {
            _data = data;
        }

        public PlayerController Player { get { return (PlayerController)_data["player"]; } }

        /// <summary>Interaction principale (sinon : secondaire).</summary>
        public bool IsPrimary { get { return (bool)_data["primary"]; } }

        /// <summary>L'objet visé (null sans cible).</summary>
        public GameObject Target { get { return (GameObject)_data["target"]; } }

        /// <summary>Le joueur visé, quand la cible en est un (ou fait partie de lui).</summary>
        public PlayerController TargetPlayer
        {
            get
            {
                GameObject target = Target;
                return target != null ? target.GetComponentInParent<PlayerController>() : null;
            }
        }

        public bool Handled
        {
            get { return HookPipeline.IsCancelled(_data); }
            set { _data["cancel"] = HookPipeline.Box(value); }
        }
    }

    public static class InteractRules
    {
        public const string Method = "PlayerController.Interact";

        public static void Before(int priority, string owner, Action<InteractContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data => step(new InteractContext(data)));
        }

        public static IDictionary<string, object> NewData(PlayerController player, bool primary)
        {
            return new Dictionary<string, object>
            {
                ["player"] = player,
                ["primary"] = HookPipeline.Box(primary),
                ["target"] = player._targetObject,
                ["cancel"] = HookPipeline.False
            };
        }
    }
}
