using System;

namespace LycansMods.Shared
{
    /// <summary>
    /// Mode édition du grimoire : tant qu'il est actif, les réglages se changent aussi hors de la
    /// sélection d'avant partie. Un mod qui l'ouvre publie sous « lycans.grimoire.editMode » un
    /// Func&lt;bool&gt; ; sans lui, le grimoire reste en lecture seule pendant la partie.
    /// </summary>
    public static class GrimoireEditMode
    {
        private const string EnabledKey = "lycans.grimoire.editMode";

        public static bool Enabled
        {
            get
            {
                Func<bool> f = AppDomain.CurrentDomain.GetData(EnabledKey) as Func<bool>;
                return f != null && f();
            }
        }
    }
}
