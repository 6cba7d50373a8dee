using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Enregistre de petits événements de gameplay dans la chronologie de la
    /// partie (le « replay »). Nommage <c>mod.&lt;plugin&gt;.&lt;événement&gt;</c>, payload libre.
    /// L'enregistreur publie son implémentation dans l'AppDomain ;
    /// les mods appellent sans rien connaître de lui, et ces appels sont sans effet
    /// s'il n'est pas chargé.
    /// </summary>
    public static class Replay
    {
        /// <summary>
        /// The recorder is found through AppDomain data, so callers need no reference to its
        /// assembly.
        /// </summary>
        private const string RecordKey = "lycans.mods.replay.record";

        /// <summary>
        /// A later publish replaces the earlier recorder; passing null turns recording off.
        /// </summary>
        public static void PublishImplementation(Action<string, Dictionary<string, object>> record)
        {
            AppDomain.CurrentDomain.SetData(RecordKey, record);
        }

        /// <summary>
        /// Payload may be null and is passed through unchanged; with no recorder published the call
        /// does nothing.
        /// </summary>
        public static void Record(string action, Dictionary<string, object> payload = null)
        {
            Action<string, Dictionary<string, object>> record = AppDomain.CurrentDomain.GetData(RecordKey)
                as Action<string, Dictionary<string, object>>;
            if (record != null) record(action, payload);
        }
    }
}
