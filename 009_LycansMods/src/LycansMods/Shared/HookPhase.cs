namespace LycansMods.Shared
{
    /// <summary>
    /// Phase of a hook relative to the real operation of the method.
    /// </summary>
    public enum HookPhase
    {
        /// <summary>
        /// Before steps run ahead of the real method and After steps after it returns.
        /// </summary>
        Before,
        After,
    }
}
