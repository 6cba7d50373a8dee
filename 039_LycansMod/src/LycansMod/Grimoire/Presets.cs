/*
 * Saves, lists, compares and applies rule presets stored as JSON files in a LycansPresets folder
 * under the BepInEx config path. Save takes a snapshot of every non-info section's enabled flag
 * and field values, keyed by mod name and field label. All reads the files back behind a computed
 * Vanilla entry. Changes compares a preset with the current values, and Apply writes only those
 * differences.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using LycansMods.Shared;

namespace LycansMod.Grimoire
{
  // Un réglage d'un mod : on le cherche par son libellé.
  [Serializable]
  internal sealed class PresetValue
  {
    /// <summary>
    /// Values are matched by this label, so a field whose label differs from the saved one is
    /// skipped when a preset is compared or applied.
    /// </summary>
    public string label;
    public float  value;
  }

  [Serializable]
  internal sealed class PresetMod
  {
    public string mod;
    public bool   enabled;
    public List<PresetValue> values = new List<PresetValue>();
  }

  [Serializable]
  internal sealed class Preset
  {
    public string name;
    public string date;
    /// <summary>
    /// These two fields are marked NonSerialized, so JsonUtility does not write them; File is set
    /// after a load or a save.
    /// </summary>
    [NonSerialized] public bool BuiltIn;
    [NonSerialized] public string File;
    public List<PresetMod> mods = new List<PresetMod>();
  }

  // Un écart entre la valeur actuelle et celle du préréglage.
  internal sealed class PresetChange
  {
    public ModConfigSection Section;
    public ModConfigField   Field;   // null : la case « Mod activé »
    public float Current;
    public float Target;
  }

  // Les préréglages vivent dans un dossier commun à tous les mods : chacun y prend ce qui le concerne.
  internal static class Presets
  {
    public static string Folder => Path.Combine(BepInEx.Paths.ConfigPath, "LycansPresets");

    // Le jeu de base, calculé : tout est désactivé.
    public static Preset Vanilla()
    {
      Preset p = new Preset { name = "Jeu de base", BuiltIn = true };
      // The base game lists every non-info section as disabled and has no values, so applying it
      // only switches sections off and leaves their fields unchanged.
      foreach (ModConfigSection s in ModConfigRegistry.Sections.Where(x => !x.IsInfo))
        p.mods.Add(new PresetMod { mod = s.ModName, enabled = false });
      return p;
    }

    public static List<Preset> All()
    {
      List<Preset> result = new List<Preset> { Vanilla() };
      if (!Directory.Exists(Folder)) return result;

      foreach (string file in Directory.GetFiles(Folder, "*.json"))
      {
        try
        {
          // A file that cannot be read or parsed is logged and skipped, and a null parse result is
          // skipped too, so one bad file does not stop the others from loading.
          Preset p = JsonUtility.FromJson<Preset>(File.ReadAllText(file));
          if (p == null) continue;
          p.File = file;
          if (string.IsNullOrEmpty(p.name)) p.name = Path.GetFileNameWithoutExtension(file);
          result.Add(p);
        }
        catch (Exception e) { Log.Warning("[Grimoire] Préréglage illisible : " + file + " (" + e.Message + ")"); }
      }
      // Le premier est toujours le jeu de base ; les autres, les plus récents d'abord.
      return result.Take(1).Concat(result.Skip(1).OrderByDescending(p => p.date)).ToList();
    }

    public static Preset Save(string name)
    {
      name = name.Trim();
      Preset p = new Preset { name = name, date = DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
      foreach (ModConfigSection s in ModConfigRegistry.Sections.Where(x => !x.IsInfo))
      {
        PresetMod pm = new PresetMod { mod = s.ModName, enabled = s.GetEnabled() };
        foreach (ModConfigField f in s.Fields)
          pm.values.Add(new PresetValue { label = f.Label, value = f.GetRaw() });
        p.mods.Add(pm);
      }
      Directory.CreateDirectory(Folder);
      // Saving under an existing name overwrites that file. Invalid characters become '_', so
      // "a/b" is saved as "a_b.json".
      p.File = Path.Combine(Folder, FileName(name) + ".json");
      File.WriteAllText(p.File, JsonUtility.ToJson(p, true));
      Log.Info($"[Grimoire] Préréglage « {name} » enregistré : {p.File}");
      return p;
    }

    public static void Delete(Preset preset)
    {
      // Nothing happens for the computed base game, for a preset that has no file, or for a file
      // that no longer exists.
      if (preset.BuiltIn || preset.File == null || !File.Exists(preset.File)) return;
      File.Delete(preset.File);
      Log.Info($"[Grimoire] Préréglage « {preset.name} » supprimé.");
    }

    public static List<PresetChange> Changes(Preset preset)
    {
      List<PresetChange> result = new List<PresetChange>();
      foreach (ModConfigSection section in ModConfigRegistry.Sections.Where(x => !x.IsInfo))
      {
        PresetMod pm = preset.mods.FirstOrDefault(m => m.mod == section.ModName);
        if (pm == null) continue;

        // The enabled flag is stored as 1 or 0 so that it fits the float Current and Target fields
        // of PresetChange.
        float en = section.GetEnabled() ? 1f : 0f;
        if (en != (pm.enabled ? 1f : 0f))
          result.Add(new PresetChange { Section = section, Current = en, Target = pm.enabled ? 1f : 0f });

        foreach (ModConfigField field in section.Fields)
        {
          PresetValue v = pm.values.FirstOrDefault(x => x.label == field.Label);
          // A difference of 0.0001 or less does not count as a change, so 0.5 against 0.50005 is
          // skipped. A missing label is skipped, as is a section the preset does not mention.
          if (v != null && Mathf.Abs(v.value - field.GetRaw()) > 0.0001f)
            result.Add(new PresetChange { Section = section, Field = field, Current = field.GetRaw(), Target = v.value });
        }
      }
      return result;
    }

    public static int Apply(Preset preset)
    {
      List<PresetChange> changes = Changes(preset);
      foreach (PresetChange c in changes)
      {
        if (c.Field == null) c.Section.SetEnabled?.Invoke(c.Target != 0f);
        else c.Field.SetRaw(c.Target);
      }
      Log.Info($"[Grimoire] Préréglage « {preset.name} » chargé : {changes.Count} changement(s).");
      return changes.Count;
    }

    private static string FileName(string name)
    {
      char[] invalid = Path.GetInvalidFileNameChars();
      string clean = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
      // Fall back to "preset" when the cleaned name is empty, for example after a name made only
      // of spaces has been trimmed.
      return clean.Length > 0 ? clean : "preset";
    }
  }
}
