namespace LycansMods.Shared
{
    /// <summary>Moment d'exécution d'une étape autour de la méthode hookée.</summary>
    public enum HookPhase
    {
        /// <summary>
        /// Before steps run ahead of the hooked method and can cancel it.
        /// </summary>
        Before,
        After,
    }
}
