using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Rayon d'interaction du joueur local (<c>PlayerInteract.Update</c>). data = { player,
    /// values:float[1] } — values[0] : la portée du rayon (10 m en partie, 2,5 m sinon), qu'une
    /// étape « avant » peut changer.
    /// </summary>
    public static class InteractRayRules
    {
        public static IDictionary<string, object> NewData()
        {
            return new Dictionary<string, object> { ["values"] = new float[1] };
        }

        public static void Reset(IDictionary<string, object> data, PlayerController player, float distance)
        {
            data["player"] = player;
            data["cancel"] = HookPipeline.False;
            ((float[])data["values"])[0] = distance;
        }
    }
}
