// Stand-in for UnityEngine.EventSystems: the event system keeps the current selection; pointer
// events reach the handlers of a GameObject when the host clicks a uGUI control (see HostClicks).
using System;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    /// <summary>Base of the uGUI components.</summary>
    public abstract partial class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;

        /// <summary>Stand-in: an instantiated copy gets events of its own, without the original's run-time listeners.</summary>
        internal override void OnCloned()
        {
            base.OnCloned();
            for (Type t = GetType(); t != typeof(UIBehaviour); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.GetValue(this) is UnityEventBase e) f.SetValue(this, e.CopyForClone());
        }
    }

    public partial class EventSystem : UIBehaviour
    {
        private GameObject _selected;

        /// <summary>The first enabled event system.</summary>
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject => _selected != null ? _selected : null;

        public void SetSelectedGameObject(GameObject selected) { _selected = selected; }

        private void OnEnable() { if (current == null) current = this; }
        private void OnDisable() { if (current == this) current = null; }
    }

    public abstract partial class BaseInputModule : UIBehaviour { }
    public partial class StandaloneInputModule : BaseInputModule { }

    public partial class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { currentEventSystem = eventSystem; }
        public EventSystem currentEventSystem { get; }
    }

    public partial class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
}
