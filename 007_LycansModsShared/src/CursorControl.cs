using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Curseur pour les panneaux des mods : chaque panneau ouvert le demande
    /// (<see cref="Request"/>) et le rend à sa fermeture (<see cref="Release"/>). Tant qu'une
    /// demande tient, le curseur est libre et visible (et Lycans Core fige la caméra) ; à la
    /// dernière, il retrouve l'état d'avant la première.
    /// </summary>
    public static class CursorControl
    {
        private static int _requests;
        private static CursorLockMode _lockBefore;
        private static bool _visibleBefore;

        /// <summary>Au moins un panneau de mod tient le curseur.</summary>
        public static bool AnyPanelOpen
        {
            get { return _requests > 0; }
        }

        public static void Request()
        {
            if (_requests++ == 0)
            {
                _lockBefore = Cursor.lockState;
                _visibleBefore = Cursor.visible;
            }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>Une libération sans demande ne fait rien.</summary>
        public static void Release()
        {
            if (_requests == 0) return;
            if (--_requests > 0) return;
            Cursor.lockState = _lockBefore;
            Cursor.visible = _visibleBefore;
        }
    }
}
