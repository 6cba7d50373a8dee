using System;

namespace LycansMods.Shared
{
    /// <summary>
    /// Lune : indirections publiées par le mod de la lune (phase de la nuit, obscurité en plus).
    /// Phase : 0 = nouvelle lune … 4 = pleine lune … 7 ; -1 sans mod de lune.
    /// </summary>
    public static class MoonHooks
    {
        /// <summary>
        /// Indexed by phase, so the eight labels follow the lunar month from the new moon.
        /// </summary>
        public static readonly string[] Labels =
        {
            "Nouvelle lune", "Premier croissant", "Premier quartier", "Gibbeuse croissante",
            "Pleine lune", "Gibbeuse décroissante", "Dernier quartier", "Dernier croissant"
        };

        private const string PhaseKey = "lycans.moon.phase";
        private const string DarknessKey = "lycans.moon.darkness";

        /// <summary>Phase de la nuit (0..7), -1 s'il n'y a pas de lune publiée.</summary>
        public static int Phase
        {
            get
            {
                Func<int> f = AppDomain.CurrentDomain.GetData(PhaseKey) as Func<int>;
                return f == null ? -1 : f();
            }
        }

        /// <summary>Obscurité ajoutée à la nuit, 0..1 (0 = nuit normale, neutre sans mod).</summary>
        public static float Darkness
        {
            get
            {
                Func<float> f = AppDomain.CurrentDomain.GetData(DarknessKey) as Func<float>;
                // Clamped so a reader can multiply by it without checking the range.
                return f == null ? 0f : Math.Max(0f, Math.Min(1f, f()));
            }
        }

        /// <summary>
        /// Part éclairée du disque pour une phase : 0 à la nouvelle lune, 1 à la pleine lune.
        /// Sans phase (négative), la lune est pleine.
        /// </summary>
        public static float Illumination(int phase)
        {
            if (phase < 0) return 1f;
            // Phase 2 and 6 (the quarters) give half the disc: (1 - cos(π/2)) / 2 = 0.5.
            return (1f - (float)Math.Cos(2.0 * Math.PI * (phase % 8) / 8.0)) / 2f;
        }

        /// <summary>Installé par le mod de la lune ; une nouvelle publication remplace l'ancienne.</summary>
        public static void Publish(Func<int> phase, Func<float> darkness)
        {
            AppDomain.CurrentDomain.SetData(PhaseKey, phase);
            AppDomain.CurrentDomain.SetData(DarknessKey, darkness);
        }
    }
}
