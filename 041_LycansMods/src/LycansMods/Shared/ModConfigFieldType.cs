namespace LycansMods.Shared
{
    /// <summary>Type d'un champ de configuration.</summary>
    public enum ModConfigFieldType
    {
        /// <summary>
        /// Each member names a kind of value a configuration field can hold.
        /// </summary>
        Bool,
        Int,
        Float,
        Choice,
    }
}
