using System;

namespace LycansMods.Shared
{
    /// <summary>
    /// Cachettes : le mod qui cache les joueurs dans les objets publie qui est caché, pour que les
    /// autres mods le lisent sans dépendre de lui. Sans publication, personne n'est caché.
    /// </summary>
    public static class HideHooks
    {
        private const string HiddenKey = "lycans.hide.hidden";

        public static void Publish(Func<PlayerController, bool> isHidden)
        {
            AppDomain.CurrentDomain.SetData(HiddenKey, isHidden);
        }
    }
}
