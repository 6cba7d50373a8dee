// Stand-in for the game's Lantern: a lantern of the map, lit at night and put out by day (LightingManager
// switches them). Switch sets its state, its lights and the last material of its mesh (on / off material).
using Fusion;
using UnityEngine;

public partial class Lantern : MonoBehaviour
{
    /// <summary>True while lit.</summary>
    public bool active;
    public MeshRenderer _meshRenderer;
    public Material _onMaterial;
    public Material _offMaterial;

    public void Switch(bool on) => On.Lantern.Run_Switch(this, on, (self, a0) => self.SwitchCore(a0));

    private void SwitchCore(bool on)
    {
        active = on;
        foreach (Light light in GetComponentsInChildren<Light>(true)) light.enabled = on;
        if (_meshRenderer == null) return;
        Material[] materials = _meshRenderer.sharedMaterials;
        if (materials == null || materials.Length == 0) return;
        materials[materials.Length - 1] = on ? _onMaterial : _offMaterial;
        _meshRenderer.sharedMaterials = materials;
    }
}
