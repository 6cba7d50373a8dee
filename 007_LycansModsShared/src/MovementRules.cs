using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Déplacement d'un joueur, à chaque tick (<c>CharacterMovementHandler.FixedUpdateNetwork</c>).
    /// data = { handler, player, teleport, values:float[3] } — values[0], values[1] : l'intention
    /// (x, y) du joueur, values[2] : le multiplicateur de vitesse ; les étapes « avant » les
    /// changent. Pendant une téléportation, seules les étapes « après » sont prévenues.
    /// </summary>
    public sealed class MovementContext
    {
        private readonly IDictionary<string, object> _data;

        internal MovementContext(IDictionary<string, object> data)
        {
            _data = data;
        }

        private float[] Values { get { return (float[])_data["values"]; } }

        public PlayerController Player { get { return (PlayerController)_data["player"]; } }

        /// <summary>Intention latérale (-1 à 1).</summary>
        public float X { get { return Values[0]; } set { Values[0] = value; } }

        /// <summary>Intention avant / arrière (-1 à 1).</summary>
        public float Y { get { return Values[1]; } set { Values[1] = value; } }

        /// <summary>Multiplicateur de vitesse : les étapes le multiplient, dans l'ordre des priorités.</summary>
        public float Speed { get { return Values[2]; } set { Values[2] = value; } }

        /// <summary>Ce tick applique une téléportation en attente (aucun déplacement calculé).</summary>
        public bool Teleported { get { return (bool)_data["teleport"]; } }
    }

    public static class MovementRules
    {
        public const string Method = "CharacterMovementHandler.FixedUpdateNetwork";

        public static void Before(int priority, string owner, Action<MovementContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.Before, data => step(new MovementContext(data)));
        }

        public static void After(int priority, string owner, Action<MovementContext> step)
        {
            HookPipeline.Register(Method, priority, owner, HookPhase.After, data => step(new MovementContext(data)));
        }

        /// <summary>Une seule instance suffit : <see cref="Reset"/> remet tout à chaque tick.</summary>
        public static IDictionary<string, object> NewData()
        {
            return new Dictionary<string, object> { ["values"] = new float[3] };
        }

        public static void Reset(IDictionary<string, object> data, CharacterMovementHandler handler,
            PlayerController player, float x, float y, float speed, bool teleportPhase)
        {
            data["handler"] = handler;
            data["player"] = player;
            data["teleport"] = HookPipeline.Box(teleportPhase);
            data["cancel"] = HookPipeline.False;
            float[] values = (float[])data["values"];
            values[0] = x;
            values[1] = y;
            values[2] = speed;
        }
    }
}
