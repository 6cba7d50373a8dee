// Stand-in for Unity's AssetBundle (see Assets.cs): the model prefab a bundle holds, blank (no art here).
using System.Globalization;

namespace UnityEngine
{
    public partial class AssetBundle
    {
        /// <summary>The lines of a placeholder bundle file: each a child transform of its model (see AddChildren).</summary>
        private string[] _children = new string[0];

        /// <summary>
        /// A model as Unity imports one: an Animator (no controller) with the model's avatar on the root, a mesh
        /// with no vertices whose bounds are a 1 m box standing on the pivot, drawn with a plain material.
        /// </summary>
        private static GameObject BlankModel(string name)
        {
            GameObject model = GameObject.NewAsset(name, typeof(Animator));
            model.GetComponent<Animator>().avatar = new Avatar { name = name + "Avatar" };
            model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(new Vector3(0f, 0.5f, 0f), Vector3.one) };
            model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
            return model;
        }

        /// <summary>The empty transforms the model's code looks up (a chest's lid, a skin's bones), one a line of the file: a name, then its local position "x y z".</summary>
        private void AddChildren(GameObject model)
        {
            foreach (string line in _children)
            {
                string[] w = line.Trim().Split(' ');
                if (w.Length < 4) continue;
                Transform child = GameObject.NewAsset(string.Join(" ", w, 0, w.Length - 3), null).transform;
                child.SetParent(model.transform, false);
                child.localPosition = new Vector3(Number(w[w.Length - 3]), Number(w[w.Length - 2]), Number(w[w.Length - 1]));
            }
        }

        private static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    }
}
