// Stand-in for Unity's keyboard events to IMGUI: each key pressed this frame, then each character typed, reaches
// OnGUI as a KeyDown event (Event.current.keyCode / character); a focused text field takes the characters.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Input
    {
        private static readonly List<char> PendingChars = new List<char>();

        /// <summary>Stand-in: the player types this text at the next frame, one character after the other.</summary>
        public static void Type(string text) { PendingChars.AddRange(text ?? ""); }

        /// <summary>The KeyDown events of this frame: keys pressed (mouse buttons excepted), then characters typed.</summary>
        internal static Event[] KeyEvents()
        {
            var events = Down.Where(k => k < KeyCode.Mouse0 || k > KeyCode.Mouse6).OrderBy(k => k)
                .Select(k => new Event { type = EventType.KeyDown, keyCode = k })
                .Concat(PendingChars.Select(c => new Event { type = EventType.KeyDown, character = c })).ToArray();
            PendingChars.Clear();
            return events;
        }
    }
}
