// Stand-in: a RectTransform added to a GameObject takes the place of its Transform, as in Unity
// (the same parent, sibling index, children and local position, rotation and scale).
namespace UnityEngine
{
    public partial class GameObject
    {
        internal void UseRectTransform(RectTransform rect)
        {
            Transform old = transform;
            if (old == null || old == rect || old is RectTransform) return;
            old.HandOver(rect);
            Components.Remove(rect);
            Components[Components.IndexOf(old)] = rect;
            transform = rect;
            old.Destroyed = true;
        }
    }

    public partial class Transform
    {
        /// <summary>Gives the successor this transform's place in the hierarchy and its local values.</summary>
        internal void HandOver(Transform successor)
        {
            successor._localPosition = _localPosition;
            successor._localRotation = _localRotation;
            successor._localScale = _localScale;
            if (_parent != null)
            {
                _parent.Children[_parent.Children.IndexOf(this)] = successor;
                successor._parent = _parent;
                _parent = null;
            }
            foreach (Transform child in Children) child._parent = successor;
            successor.Children.AddRange(Children);
            Children.Clear();
        }
    }

    public partial class RectTransform
    {
        internal override void OnAttached()
        {
            base.OnAttached();
            gameObject.UseRectTransform(this);
        }

        /// <summary>What RequireComponent(typeof(RectTransform)) does on the uGUI components.</summary>
        internal static void Require(Component component)
        {
            if (!(component.transform is RectTransform)) component.gameObject.AddComponent<RectTransform>();
        }
    }
}
