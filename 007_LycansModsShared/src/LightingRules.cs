using System;
using System.Collections.Generic;

namespace LycansMods.Shared
{
    /// <summary>
    /// Éclairage (<c>LightingManager</c>). data = { manager, flat } ; trois points d'appel de
    /// Lycans Core : chaque mise à jour de l'éclairage, le passage jour / nuit, et pendant la nuit
    /// la demande d'un ambiant constant (« flat »).
    /// </summary>
    public sealed class LightingContext
    {
        private readonly IDictionary<string, object> _data;

        internal LightingContext(IDictionary<string, object> data)
        {
            _data = data;
        }

        public LightingManager Manager { get { return (LightingManager)_data["manager"]; } }

        /// <summary>Heure locale (0 à 24).</summary>
        public float TimeOfDay { get { return Manager._localTimeOfDay; } }

        /// <summary>La nuit va de 18 h à 6 h.</summary>
        public bool IsNightTime { get { return TimeOfDay >= 18f || TimeOfDay < 6f; } }

        public bool IsServer { get { return Manager.Runner != null && Manager.Runner.IsServer; } }
    }

    public static class LightingRules
    {
        private const string UpdateMethod = "LightingManager.UpdateLighting";
        private const string NightMethod = "LightingManager.NightChanged";
        private const string FlatMethod = "LightingManager.FlatAmbient";

        /// <summary>Après chaque mise à jour de l'éclairage du jeu, sur chaque machine.</summary>
        public static void OnUpdate(int priority, string owner, Action<LightingContext> step)
        {
            HookPipeline.Register(UpdateMethod, priority, owner, HookPhase.After, data => step(new LightingContext(data)));
        }

        /// <summary>Au passage du jour à la nuit et de la nuit au jour.</summary>
        public static void OnNightChanged(int priority, string owner, Action<LightingContext> step)
        {
            HookPipeline.Register(NightMethod, priority, owner, HookPhase.After, data => step(new LightingContext(data)));
        }

        /// <summary>La nuit : un seul mod qui répond vrai suffit pour un ambiant constant.</summary>
        public static void ForceFlatAmbient(int priority, string owner, Func<LightingContext, bool> wanted)
        {
            HookPipeline.Register(FlatMethod, priority, owner, HookPhase.After, data =>
            {
                if (!(bool)data["flat"] && wanted(new LightingContext(data))) data["flat"] = HookPipeline.True;
            });
        }

        public static IDictionary<string, object> NewData()
        {
            return new Dictionary<string, object> { ["flat"] = HookPipeline.False };
        }

        public static void Reset(IDictionary<string, object> data, LightingManager manager)
        {
            data["manager"] = manager;
            data["flat"] = HookPipeline.False;
            data["cancel"] = HookPipeline.False;
        }
    }
}
