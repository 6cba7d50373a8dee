using System;

namespace LycansMods.Shared
{
    /// <summary>
    /// Ce que font les morts dans le monde des vivants, publié par le mod qui les y met :
    /// un revenant (mod des revenants), le conducteur d'un véhicule (la Ka Maudite).
    /// Sans publication, aucun mort n'est ni l'un ni l'autre.
    /// </summary>
    public static class GhostHooks
    {
        private const string RevenantKey = "lycans.ghosts.revenant";
        private const string DriverKey = "lycans.ghosts.driver";

        /// <summary>Le joueur (index) revient-il hanter le village en ce moment ?</summary>
        public static bool IsRevenant(int playerIndex)
        {
            Func<int, bool> f = AppDomain.CurrentDomain.GetData(RevenantKey) as Func<int, bool>;
            return playerIndex >= 0 && f != null && f(playerIndex);
        }

        /// <summary>Publie qui conduit : vrai pour l'index d'un mort au volant.</summary>
        public static void PublishDriver(Func<int, bool> isDriver)
        {
            AppDomain.CurrentDomain.SetData(DriverKey, isDriver);
        }
    }
}
