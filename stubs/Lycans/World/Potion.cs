// Stand-in for the game's Potion: a potion of the alchemist; drunk (used), it puts its effect on the drinker.
// Its colour is the slot of its effect among the game's potion effects (GameManager._potionEffects).
using Fusion;
using UnityEngine;

public partial class Potion : Item
{
    /// <summary>Colour of each potion slot.</summary>
    public static Color[] PotionColors =
    {
        new Color(0.85f, 0.2f, 0.2f), new Color(0.2f, 0.45f, 0.9f), new Color(0.25f, 0.75f, 0.3f),
        new Color(0.95f, 0.8f, 0.2f), new Color(0.6f, 0.3f, 0.8f), new Color(0.95f, 0.5f, 0.15f),
    };

    /// <summary>Slot of the potion, which gives its colour (networked).</summary>
    public int ColorIndex { get; set; }

    /// <summary>Index of the potion's effect in EffectManager's table (networked).</summary>
    public int EffectIndex { get; set; }

    /// <summary>Sets the potion up before it is spawned.</summary>
    public void Init(int colorIndex, int effectIndex)
    {
        ColorIndex = colorIndex;
        EffectIndex = effectIndex;
    }

    public override bool CanUseItem() => WorldPlayers.Get(Owner) != null;

    public override void ItemTriggered() => On.Potion.Run_ItemTriggered(this, self => self.ItemTriggeredCore());

    private void ItemTriggeredCore()
    {
        Effect effect = EffectManager.GetEffect(EffectIndex);
        if (effect == null || Runner == null || !HasStateAuthority) return;
        PlayerRef drinker = Owner;
        Runner.Spawn(effect, Vector3.zero, Quaternion.identity, null, (runner, obj) => obj.GetComponent<Effect>().Init(drinker));
    }
}
