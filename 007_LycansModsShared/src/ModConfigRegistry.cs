using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LycansMods.Shared
{
    /// <summary>Un réglage d'un mod, lu et écrit en float brut (0/1 pour un booléen, l'index d'un choix).</summary>
    public sealed class ModConfigField
    {
        internal ModConfigField(string label, ModConfigFieldType type, Func<float> get, Action<float> set,
            float min, float max, string[] options, string description)
        {
            Label = label;
            Type = type;
            GetRaw = get;
            SetRaw = set;
            Min = min;
            Max = max;
            Options = options;
            Description = description;
        }

        public string Label { get; }
        public ModConfigFieldType Type { get; }
        public Func<float> GetRaw { get; }
        public Action<float> SetRaw { get; }
        public float Min { get; }
        public float Max { get; }
        public string[] Options { get; }
        public string Description { get; }

        /// <summary>La valeur brute telle qu'on l'affiche : Oui/Non, un entier, un nombre, le choix.</summary>
        public string Format(float raw)
        {
            switch (Type)
            {
                case ModConfigFieldType.Bool:
                    return raw != 0f ? Translations.Text("Oui", "Yes") : Translations.Text("Non", "No");
                case ModConfigFieldType.Int:
                    return ((int)Math.Round(raw)).ToString(CultureInfo.InvariantCulture);
                case ModConfigFieldType.Choice:
                    int index = (int)Math.Round(raw);
                    return Options != null && index >= 0 && index < Options.Length ? Options[index] : index.ToString(CultureInfo.InvariantCulture);
                default:
                    return raw.ToString("0.##", CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>La section d'un mod : son interrupteur, ses réglages, son chapitre et sa page de wiki.</summary>
    public sealed class ModConfigSection
    {
        private const string Prefix = "Lycans ";

        internal ModConfigSection(string modName, Func<bool> getEnabled, Action<bool> setEnabled, bool isInfo)
        {
            ModName = modName;
            GetEnabled = getEnabled ?? (() => true);
            SetEnabled = setEnabled;
            IsInfo = isInfo;
        }

        public string ModName { get; }
        /// <summary>Le nom sans le préfixe commun « Lycans ».</summary>
        public string DisplayName => ModName.StartsWith(Prefix, StringComparison.Ordinal) ? ModName.Substring(Prefix.Length) : ModName;
        public Func<bool> GetEnabled { get; }
        public Action<bool> SetEnabled { get; }
        /// <summary>Section d'information seule : ni interrupteur ni réglage répliqués.</summary>
        public bool IsInfo { get; }
        public string ChapterId { get; private set; }
        public string Description { get; private set; }
        /// <summary>Le texte du wiki dans la langue du jeu (à défaut l'anglais, puis le français).</summary>
        public string WikiText => _wiki == null ? null : Translations.Text(_wiki[0], _wiki[1], _wiki[2], _wiki[3], _wiki[4], _wiki[5]);
        private string[] _wiki;
        public string Group { get; private set; }
        public string RoleKey { get; private set; }
        public List<ModConfigField> Fields { get; } = new List<ModConfigField>();

        public ModConfigSection Chapter(string chapterId, string description)
        {
            ChapterId = chapterId;
            Description = description;
            return this;
        }

        public ModConfigSection Wiki(string text) { return Wiki(text, null, null, null, null, null); }
        /// <summary>Le wiki en six langues (ordre de <see cref="Translations.Languages"/>) ; null = non traduit.</summary>
        public ModConfigSection Wiki(string fr, string en, string de, string es, string tr, string it) { _wiki = new[] { fr, en, de, es, tr, it }; return this; }
        public ModConfigSection InGroup(string group) { Group = group; return this; }
        public ModConfigSection ForRole(string roleKey) { RoleKey = roleKey; return this; }

        public ModConfigSection AddBool(string label, Func<bool> get, Action<bool> set, string description = null)
            => Add(new ModConfigField(label, ModConfigFieldType.Bool, () => get() ? 1f : 0f, v => set(v != 0f), 0f, 1f, null, description));

        public ModConfigSection AddInt(string label, Func<int> get, Action<int> set, int minimum, int maximum, string description = null)
            => Add(new ModConfigField(label, ModConfigFieldType.Int, () => get(),
                v => set(Math.Min(maximum, Math.Max(minimum, (int)Math.Round(v)))), minimum, maximum, null, description));

        public ModConfigSection AddFloat(string label, Func<float> get, Action<float> set, float minimum = 0f, float maximum = 1f, string description = null)
            => Add(new ModConfigField(label, ModConfigFieldType.Float, get,
                v => set(Math.Min(maximum, Math.Max(minimum, v))), minimum, maximum, null, description));

        public ModConfigSection AddChoice(string label, string[] options, Func<int> get, Action<int> set, string description = null)
            => Add(new ModConfigField(label, ModConfigFieldType.Choice, () => get(),
                v => set(Math.Min(options.Length - 1, Math.Max(0, (int)Math.Round(v)))), 0, options.Length - 1, options, description));

        private ModConfigSection Add(ModConfigField field)
        {
            Fields.Add(field);
            return this;
        }
    }

    /// <summary>
    /// Les sections de réglages de tous les mods, que le panneau (ou le grimoire) affiche et que
    /// Lycans Core réplique de l'hôte vers les joueurs.
    /// </summary>
    public static class ModConfigRegistry
    {
        private static readonly List<ModConfigSection> All = new List<ModConfigSection>();

        public static IEnumerable<ModConfigSection> Sections => All.ToArray();

        /// <summary>La section d'un mod, avec son interrupteur « actif ». Un même nom la remplace.</summary>
        public static ModConfigSection RegisterMod(string modName, Func<bool> getEnabled, Action<bool> setEnabled)
            => Register(new ModConfigSection(modName, getEnabled, setEnabled, false));

        /// <summary>Une page d'information (sans réglage), par exemple un rôle du jeu de base.</summary>
        public static ModConfigSection RegisterInfo(string name)
            => Register(new ModConfigSection(name, null, null, true));

        private static ModConfigSection Register(ModConfigSection section)
        {
            All.RemoveAll(s => s.ModName == section.ModName);
            All.Add(section);
            return section;
        }
    }
}
