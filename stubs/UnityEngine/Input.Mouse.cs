// Stand-in for Unity's mouse events to IMGUI: a mouse button going down, moving while held, or coming up in a frame
// reaches OnGUI as MouseDown / MouseDrag / MouseUp at the pointer, in GUI space (y counted from the top of the screen).
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Input
    {
        private static Vector3 _lastMouse;

        /// <summary>The pointer in GUI space, as Event.mousePosition gives it.</summary>
        internal static Vector2 GuiMousePosition => new Vector2(mousePosition.x, Screen.height - mousePosition.y);

        /// <summary>The mouse events of this frame (left, right, middle button).</summary>
        internal static Event[] MouseEvents()
        {
            var events = new List<Event>();
            bool moved = mousePosition != _lastMouse;
            _lastMouse = mousePosition;
            for (int button = 0; button < 3; button++)
            {
                KeyCode key = KeyCode.Mouse0 + button;
                EventType? type = Down.Contains(key) ? EventType.MouseDown : Up.Contains(key) ? EventType.MouseUp
                    : Held.Contains(key) && moved ? EventType.MouseDrag : (EventType?)null;
                if (type.HasValue) events.Add(new Event { type = type.Value, button = button, mousePosition = GuiMousePosition });
            }
            return events.ToArray();
        }
    }
}
