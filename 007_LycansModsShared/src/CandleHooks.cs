using System;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Lumière des bougies (et lanternes maudites), publiée par le mod de la bougie maudite :
    /// les créatures de la nuit la fuient. Sans mod publié, aucun point n'est éclairé.
    /// </summary>
    public static class CandleHooks
    {
        private const string InLightKey = "lycans.candles.inLight";
        private const string NearestKey = "lycans.candles.nearest";

        /// <summary>Le point est-il dans la lumière d'une bougie ?</summary>
        public static bool InLight(Vector3 position)
        {
            Func<Vector3, bool> f = AppDomain.CurrentDomain.GetData(InLightKey) as Func<Vector3, bool>;
            return f != null && f(position);
        }

        /// <summary>La flamme la plus proche qui éclaire ce point, sinon null.</summary>
        public static Vector3? Nearest(Vector3 position)
        {
            Func<Vector3, Vector3?> f = AppDomain.CurrentDomain.GetData(NearestKey) as Func<Vector3, Vector3?>;
            return f == null ? null : f(position);
        }

        public static void Publish(Func<Vector3, bool> inLight, Func<Vector3, Vector3?> nearest)
        {
            AppDomain.CurrentDomain.SetData(InLightKey, inLight);
            AppDomain.CurrentDomain.SetData(NearestKey, nearest);
        }
    }
}
