using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Tirage des effets des potions (<c>GameManager.GenerateEffects</c>), sur l'hôte.
    /// data = { effects:List&lt;Effect&gt;, cancel } — effects : les effets du jeu parmi lesquels le
    /// tirage pioche ; une étape « avant » peut en retirer.
    /// </summary>
    public static class PotionRules
    {
        /// <summary>La liste même du tirage : ce qu'une étape en retire n'est pas tiré.</summary>
        public static IDictionary<string, object> NewData(List<Effect> effects)
        {
            return new Dictionary<string, object> { ["effects"] = effects, ["cancel"] = HookPipeline.False };
        }
    }
}
