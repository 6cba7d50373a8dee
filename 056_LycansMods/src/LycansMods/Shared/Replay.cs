using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Enregistrement du replay pour les mods d'action : indirection vers l'implémentation
    /// publiée. No-op sans implémentation.
    /// </summary>
    public static class Replay
    {
        private const string RecordKey = "lycans.mods.replay.record";

        /// <summary>Installé par l'implémentation du replay.</summary>
        public static void PublishImplementation(Action<string, Dictionary<string, object>> record)
        {
            // Stored in AppDomain data so action mods can call Record without referencing the
            // replay assembly; a later publish replaces the earlier one.
            AppDomain.CurrentDomain.SetData(RecordKey, record);
        }

        /// <summary>Transmet l'action à l'implémentation — fire-and-forget.</summary>
        public static void Record(string action, Dictionary<string, object> payload = null)
        {
            Action<string, Dictionary<string, object>> record =
                AppDomain.CurrentDomain.GetData(RecordKey) as Action<string, Dictionary<string, object>>;
            // Without a published implementation the action is silently dropped.
            if (record != null)
            {
                record(action, payload);
            }
        }
    }
}
