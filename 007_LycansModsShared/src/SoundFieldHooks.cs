using System;
using System.Collections;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Champ sonore partagé : les zones de silence (totem de silence) et les bruits émis dans le
    /// monde (piège sonore), sans que les mods se connaissent.
    /// </summary>
    public static class SoundFieldHooks
    {
        private const string SilenceKey = "lycans.sound.silence";
        /// <summary>
        /// An ArrayList of Hashtables (at, radius, until) in AppDomain data, so readers in other
        /// assemblies need no shared entry type.
        /// </summary>
        private const string NoisesKey = "lycans.sound.noises";

        /// <summary>Publie le prédicat « ce point est-il dans une zone de silence ? ».</summary>
        public static void PublishSilence(Func<Vector3, bool> isSilent)
        {
            AppDomain.CurrentDomain.SetData(SilenceKey, isSilent);
        }

        /// <summary>
        /// Un bruit au point donné, entendu dans le rayon jusqu'à l'instant <paramref name="until"/>
        /// (Time.time). Un bruit émis dans une zone de silence est étouffé.
        /// </summary>
        public static void EmitNoise(Vector3 at, float radius, float until)
        {
            ArrayList noises = Noises();
            // Expired noises are dropped on each emission, so the list never grows past the
            // noises still heard.
            float now = Time.time;
            for (int i = noises.Count - 1; i >= 0; i--)
            {
                Hashtable old = noises[i] as Hashtable;
                if (old == null || !(old["until"] is float) || (float)old["until"] < now) noises.RemoveAt(i);
            }
            Func<Vector3, bool> silent = AppDomain.CurrentDomain.GetData(SilenceKey) as Func<Vector3, bool>;
            if (silent != null && silent(at)) return;
            noises.Add(new Hashtable { ["at"] = at, ["radius"] = radius, ["until"] = until });
        }

        private static ArrayList Noises()
        {
            ArrayList list = AppDomain.CurrentDomain.GetData(NoisesKey) as ArrayList;
            if (list == null)
            {
                list = new ArrayList();
                AppDomain.CurrentDomain.SetData(NoisesKey, list);
            }
            return list;
        }
    }
}
