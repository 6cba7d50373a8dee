// Stand-in for Unity's AssetBundle (see Assets.cs): the model prefab a bundle holds, blank (no art here).
namespace UnityEngine
{
    public partial class AssetBundle
    {
        /// <summary>
        /// A model as Unity imports one: an Animator (no controller, no avatar) on the root, a mesh
        /// with no vertices whose bounds are a 1 m box standing on the pivot, drawn with a plain material.
        /// </summary>
        private static GameObject BlankModel(string name)
        {
            GameObject model = GameObject.NewAsset(name, typeof(Animator));
            model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(new Vector3(0f, 0.5f, 0f), Vector3.one) };
            model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
            return model;
        }
    }
}
