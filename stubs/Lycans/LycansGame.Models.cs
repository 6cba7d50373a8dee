// Stand-in only: what the game's player prefab carries for the players' looks (blank placeholders, there is no
// art here): the models' own materials and meshes, their animator rigs, the glow light (off until an effect lights
// it), a few hats (none worn) and the player's row in the player list.
using Fusion;
using UnityEngine;
using UnityEngine.UI;

public static partial class LycansGame
{
    private const int HatCount = 3;
    /// <summary>The villager's and the wolf's animator controllers and humanoid avatars, one for every player as the prefab's.</summary>
    private static readonly RuntimeAnimatorController VillagerController = new RuntimeAnimatorController { name = "Villager" };
    private static readonly Avatar VillagerAvatar = new Avatar { name = "VillagerAvatar" };
    private static readonly RuntimeAnimatorController WolfController = new RuntimeAnimatorController { name = "Wolf" };
    private static readonly Avatar WolfAvatar = new Avatar { name = "WolfAvatar" };

    private static void Dress(PlayerController controller, PlayerRef player)
    {
        Shader lit = Shader.Find("Universal Render Pipeline/Lit");
        controller.villagerMeshRenderer.sharedMaterial = new Material(lit) { name = "Villager" };
        controller.wolfMeshRenderer.sharedMaterial = new Material(lit) { name = "Wolf" };
        // Their meshes (no vertices here) stand on the feet and fill the body's capsule, 1.8 m high.
        var body = new Bounds(new Vector3(0f, 0.9f, 0f), new Vector3(0.7f, 1.8f, 0.7f));
        controller.villagerMeshRenderer.sharedMesh = new Mesh { name = "Villager", bounds = body };
        controller.wolfMeshRenderer.sharedMesh = new Mesh { name = "Wolf", bounds = body };
        // Each model's Animator plays the game's controller on its avatar, and finds its head bone among its children.
        controller.villagerAnimator.runtimeAnimatorController = VillagerController;
        controller.villagerAnimator.avatar = VillagerAvatar;
        new GameObject("Head").transform.SetParent(controller.villagerAnimator.transform, false);
        controller.wolfAnimator.runtimeAnimatorController = WolfController;
        controller.wolfAnimator.avatar = WolfAvatar;
        new GameObject("Head").transform.SetParent(controller.wolfAnimator.transform, false);
        var glow = new GameObject("Glow");
        glow.transform.SetParent(controller.transform, false);
        controller.GetComponent<PlayerEffectManager>().glowingLight = glow.AddComponent<Light>();
        controller.GetComponent<PlayerEffectManager>().glowingLight.enabled = false;
        for (int i = 1; i <= HatCount; i++)
        {
            var hat = new GameObject("Hat_" + i);
            hat.transform.SetParent(controller.hats.transform, false);
            hat.SetActive(false);
        }
        GameUI ui = UnityEngine.Object.FindObjectOfType<GameUI>();
        if (ui == null) return;
        var row = new GameObject("PlayerDisplay " + controller.PlayerData.Username);
        row.transform.SetParent(ui.transform, false);
        PlayerDisplay display = row.AddComponent<PlayerDisplay>();
        display.borderColor = new GameObject("Border").AddComponent<Image>();
        display.borderColor.transform.SetParent(row.transform, false);
        ui._playerDisplays[player] = display;
    }
}
