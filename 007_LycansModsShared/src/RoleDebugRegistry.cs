using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Outils de débogage des rôles (mod de debug, mode DEV) : quand un outil donne ou retire un
    /// rôle étendu à la main, le mod du rôle remet à zéro ce qu'il garde pour ce joueur.
    /// Registre par AppDomain, lu par l'outil.
    /// </summary>
    public static class RoleDebugRegistry
    {
        // rôle (int) → remise à zéro (Action<PlayerController>)
        private const string ResetsKey = "lycans.mods.roles.debugreset";

        public static void Register(ExtendedRole role, Action<PlayerController> reset)
        {
            Dictionary<int, Action<PlayerController>> resets =
                AppDomain.CurrentDomain.GetData(ResetsKey) as Dictionary<int, Action<PlayerController>>;
            if (resets == null)
            {
                resets = new Dictionary<int, Action<PlayerController>>();
                AppDomain.CurrentDomain.SetData(ResetsKey, resets);
            }
            resets[(int)role] = reset;
        }
    }
}
