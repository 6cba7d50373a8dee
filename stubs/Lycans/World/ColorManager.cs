// Stand-in for the game's ColorManager: the villagers' colours, one per player slot, each with the texture
// the villager model wears (blank placeholders: there is no art here).
using UnityEngine;

public partial class ColorManager : MonoBehaviour
{
    public static ColorManager _instance;

    public Color[] villagerColors;
    public Texture[] villagerTextures;

    private void Awake()
    {
        _instance = this;
        if (villagerColors == null)
            villagerColors = new[]
            {
                new Color(0.9f, 0.2f, 0.2f), new Color(0.2f, 0.4f, 0.9f), new Color(0.2f, 0.7f, 0.3f), new Color(0.95f, 0.85f, 0.2f),
                new Color(0.6f, 0.3f, 0.8f), new Color(0.95f, 0.5f, 0.1f), new Color(0.3f, 0.85f, 0.9f), new Color(0.95f, 0.45f, 0.7f),
                new Color(0.55f, 0.35f, 0.2f), new Color(0.95f, 0.95f, 0.95f), new Color(0.25f, 0.25f, 0.25f), new Color(0.6f, 0.8f, 0.2f),
            };
        if (villagerTextures == null)
        {
            villagerTextures = new Texture[villagerColors.Length];
            for (int i = 0; i < villagerTextures.Length; i++) villagerTextures[i] = new Texture2D(1, 1) { name = "Villager" + i };
        }
    }

    private void OnDestroy()
    {
        if (_instance == this) _instance = null;
    }

    public static Texture GetTexture(int index)
    {
        if (_instance == null || _instance.villagerTextures == null || _instance.villagerTextures.Length == 0) return null;
        return _instance.villagerTextures[Mod(index, _instance.villagerTextures.Length)];
    }

    public static Color GetColor(int index)
    {
        if (_instance == null || _instance.villagerColors == null || _instance.villagerColors.Length == 0) return Color.white;
        return _instance.villagerColors[Mod(index, _instance.villagerColors.Length)];
    }

    private static int Mod(int index, int count) => (index % count + count) % count;
}
