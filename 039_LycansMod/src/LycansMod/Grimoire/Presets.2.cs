using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Grimoire
{
    /// <summary>Un réglage dans un préréglage : l'étiquette de la case fait foi.</summary>
    [Serializable]
    internal sealed class PresetValue
    {
        /// <summary>
        /// Values are matched back by this label. Renaming a field's label leaves older saved
        /// values unmatched.
        /// </summary>
        public string label;
        public float value;
    }

    /// <summary>Un mod dans un préréglage, son activation et ses réglages.</summary>
    [Serializable]
    internal sealed class PresetMod
    {
        /// <summary>
        /// Matched against the section's mod name when applying.
        /// </summary>
        public string mod;
        public bool enabled;
        public List<PresetValue> values = new List<PresetValue>();
    }

    /// <summary>
    /// Un préréglage : toutes les cases de tous les mods, d'un coup.
    ///
    /// Pas un nouveau moteur de configuration : <see cref="Presets.Save"/> lit les
    /// cases qui sont là, <see cref="Presets.Apply"/> les écrit — par les setters qui
    /// appliquent en direct. Du coup, même source, même code d'application :
    /// charger un préréglage côté Hôte fait la même chose que de toucher chaque
    /// case.
    ///
    /// Les fichiers vivent dans <c>&lt;profil&gt;/config/LycansPresets</c> : ils
    /// voyagent avec le profil et se copient facilement.
    /// </summary>
    [Serializable]
    internal sealed class Preset
    {
        public string name;
        /// <summary>
        /// The "yyyy-MM-dd HH:mm" text sorts in time order as a string, which is what the listing
        /// relies on.
        /// </summary>
        public string date;
        public List<PresetMod> mods = new List<PresetMod>();

        /// <summary>Le préréglage d'usine — il n'est pas sauvé dans un fichier.</summary>
        [NonSerialized] public bool BuiltIn;
        /// <summary>
        /// Not written to JSON. It is set again from the path on load.
        /// </summary>
        [NonSerialized] public string File;
    }

    /// <summary>Un changement à appliquer : où et vers quelle valeur.</summary>
    internal sealed class PresetChange
    {
        public ModConfigSection Section;
        /// <summary>Nul pour un changement d'activation.</summary>
        public ModConfigField Field;
        /// <summary>
        /// For an on/off change these hold 1 or 0.
        /// </summary>
        public float Current;
        public float Target;
    }

    internal static class Presets
    {
        /// <summary>Dossier des préréglages, dans le profil du moddeur.</summary>
        public static string Folder => Path.Combine(Paths.ConfigPath, "LycansPresets");

        /// <summary>
        /// Le préréglage d'usine : aucun mod actif.
        /// Celui des nouveaux venus — ouvrir la Grimoire, charger « Jeu de base »,
        /// et on ne joue plus aux mods sans le savoir.
        /// </summary>
        public static Preset Vanilla()
        {
            // Every mod is listed as disabled and carries no values, so applying it only flips
            // activations.
            Preset p = new Preset { name = "Jeu de base", BuiltIn = true };
            foreach (ModConfigSection s in ModConfigRegistry.Sections.Where(s => !s.IsInfo))
                p.mods.Add(new PresetMod { mod = s.ModName, enabled = false });
            return p;
        }

        /// <summary>Le préréglage d'usine, puis les enregistrés — les plus récents d'abord.</summary>
        public static List<Preset> All()
        {
            List<Preset> list = new List<Preset> { Vanilla() };
            // No folder means only the built-in preset is listed.
            if (!Directory.Exists(Folder)) return list;

            foreach (string f in Directory.GetFiles(Folder, "*.json"))
            {
                try
                {
                    // A null result is skipped. An unreadable file is logged and skipped without
                    // stopping the others.
                    Preset p = JsonUtility.FromJson<Preset>(File.ReadAllText(f));
                    if (p == null) continue;
                    p.File = f;
                    if (string.IsNullOrEmpty(p.name))
                        p.name = Path.GetFileNameWithoutExtension(f);
                    list.Add(p);
                }
                catch (Exception ex) { Log.Warning($"[Grimoire] Préréglage illisible : {f} ({ex.Message})"); }
            }
            // Jeu de base reste en tête ; les enregistrés suivent, les plus récents d'abord.
            return list.Take(1).Concat(list.Skip(1).OrderByDescending(p => p.date)).ToList();
        }

        /// <summary>Ce qui est coché et réglé maintenant, sous ce nom.</summary>
        public static Preset Save(string name)
        {
            name = name.Trim();
            // Minute precision, in the format the listing sorts on.
            Preset p = new Preset { name = name, date = DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
            foreach (ModConfigSection s in ModConfigRegistry.Sections.Where(s => !s.IsInfo))
            {
                PresetMod m = new PresetMod { mod = s.ModName, enabled = s.GetEnabled() };
                foreach (ModConfigField f in s.Fields)
                    m.values.Add(new PresetValue { label = f.Label, value = f.GetRaw() });
                p.mods.Add(m);
            }

            Directory.CreateDirectory(Folder);
            // The same sanitized name reuses the same file, so saving again overwrites it.
            p.File = Path.Combine(Folder, FileName(name) + ".json");
            File.WriteAllText(p.File, JsonUtility.ToJson(p, true));

            Log.Info($"[Grimoire] Préréglage « {name} » enregistré : {p.File}");
            return p;
        }

        public static void Delete(Preset preset)
        {
            // The built-in preset, or one whose file is already gone, is left alone.
            if (preset.BuiltIn || preset.File == null || !File.Exists(preset.File)) return;
            File.Delete(preset.File);
            Log.Info($"[Grimoire] Préréglage « {preset.name} » supprimé.");
        }

        /// <summary>Ce que le préréglage changerait par rapport à maintenant.</summary>
        public static List<PresetChange> Changes(Preset preset)
        {
            List<PresetChange> list = new List<PresetChange>();
            foreach (ModConfigSection s in ModConfigRegistry.Sections.Where(s => !s.IsInfo))
            {
                // Only the first entry for a mod counts. Duplicate entries are ignored.
                PresetMod pm = preset.mods.FirstOrDefault(m => m.mod == s.ModName);
                if (pm == null) continue; // mod absent du préréglage : on le laisse.

                // Activation is compared as 1/0 so it fits the same change record as a field.
                float state = s.GetEnabled() ? 1f : 0f;
                if (state != (pm.enabled ? 1f : 0f))
                    list.Add(new PresetChange { Section = s, Current = state, Target = pm.enabled ? 1f : 0f });

                foreach (ModConfigField f in s.Fields)
                {
                    PresetValue pv = pm.values.FirstOrDefault(v => v.label == f.Label);
                    // Differences up to 0.0001 count as equal, which absorbs float noise. For
                    // example, 0.5 against 0.50005 is no change.
                    if (pv != null && Mathf.Abs(pv.value - f.GetRaw()) > 0.0001f)
                        list.Add(new PresetChange { Section = s, Field = f, Current = f.GetRaw(), Target = pv.value });
                }
            }
            return list;
        }

        /// <summary>
        /// Applique le préréglage par les setters des cases — même chemin que
        /// toucher chaque case à la main.
        /// </summary>
        public static int Apply(Preset preset)
        {
            // All changes are computed before any setter runs, so later setters cannot alter the
            // list being applied.
            List<PresetChange> changes = Changes(preset);
            foreach (PresetChange c in changes)
            {
                // A section without an enable setter is skipped here but still counted below.
                if (c.Field == null) c.Section.SetEnabled?.Invoke(c.Target != 0f);
                else c.Field.SetRaw(c.Target);
            }
            Log.Info($"[Grimoire] Préréglage « {preset.name} » chargé : {changes.Count} changement(s).");
            return changes.Count;
        }

        private static string FileName(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            string safe = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
            // A name that comes out empty falls back to "preset".
            return safe.Length > 0 ? safe : "preset";
        }
    }
}
