using System;
using System.Collections.Generic;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Objet visé par le joueur local (<c>PlayerController.UpdateRayCast</c>), quand ce n'est ni un
    /// joueur, ni un butin, une porte, une échelle ou un objet du jeu. data = { player, target,
    /// values:float[1], offered } — la première règle qui propose l'objet (et affiche son
    /// indication) l'emporte ; elle peut remplacer la cible par l'objet qui compte.
    /// </summary>
    public sealed class ObjectTargetContext
    {
        private readonly IDictionary<string, object> _data;

        internal ObjectTargetContext(IDictionary<string, object> data)
        {
            _data = data;
        }

        public PlayerController Player { get { return (PlayerController)_data["player"]; } }

        /// <summary>L'objet touché par le rayon ; une règle peut viser son parent à la place.</summary>
        public GameObject Target { get { return (GameObject)_data["target"]; } set { _data["target"] = value; } }

        public float Distance { get { return ((float[])_data["values"])[0]; } }

        internal bool Offered { get { return (bool)_data["offered"]; } set { _data["offered"] = HookPipeline.Box(value); } }
    }

    public static class ObjectTargetRules
    {
        public const string Method = "PlayerController.UpdateRayCast";

        /// <summary>Une fois l'objet proposé, les règles suivantes ne sont plus appelées.</summary>
        public static void Offer(int priority, string owner, Func<ObjectTargetContext, bool> offer)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data =>
            {
                ObjectTargetContext context = new ObjectTargetContext(data);
                if (!context.Offered && offer(context)) context.Offered = true;
            });
        }

        public static IDictionary<string, object> NewData()
        {
            return new Dictionary<string, object> { ["values"] = new float[1] };
        }

        public static void Reset(IDictionary<string, object> data, PlayerController player, GameObject target, float distance)
        {
            data["player"] = player;
            data["target"] = target;
            data["offered"] = HookPipeline.False;
            data["cancel"] = HookPipeline.False;
            ((float[])data["values"])[0] = distance;
        }
    }
}
