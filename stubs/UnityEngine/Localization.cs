// Stand-in for Unity's Localization package: string tables per name, a selected locale and its change event.
using System;
using System.Collections.Generic;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code) { Code = code; }
        public string Code { get; }
        public override string ToString() => Code;
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }
        public string LocaleName => Identifier.Code;
        public static Locale CreateLocale(string code) => new Locale { Identifier = new LocaleIdentifier(code), name = code };
    }

    public struct TableReference
    {
        public string TableCollectionName;
        public static implicit operator TableReference(string name) => new TableReference { TableCollectionName = name };
    }

    public struct TableEntryReference
    {
        public string Key;
        public static implicit operator TableEntryReference(string key) => new TableEntryReference { Key = key };
    }
}

namespace UnityEngine.Localization.Tables
{
    public class StringTableEntry
    {
        internal StringTableEntry(string key, string value) { Key = key; Value = value; }
        public string Key { get; }
        public string Value { get; set; }
        public string LocalizedValue => Value;
        public string GetLocalizedString() => Value;
    }

    public class StringTable : ScriptableObject
    {
        private readonly Dictionary<string, StringTableEntry> _entries = new Dictionary<string, StringTableEntry>();
        public string TableCollectionName { get; set; }
        public StringTableEntry GetEntry(string key) => key != null && _entries.TryGetValue(key, out StringTableEntry e) ? e : null;
        public StringTableEntry AddEntry(string key, string localized)
        {
            if (_entries.TryGetValue(key, out StringTableEntry e)) { e.Value = localized; return e; }
            return _entries[key] = new StringTableEntry(key, localized);
        }
        public bool RemoveEntry(string key) => _entries.Remove(key);
        public IEnumerable<StringTableEntry> Values => _entries.Values;
        public int Count => _entries.Count;
    }
}

namespace UnityEngine.Localization.Settings
{
    using UnityEngine.Localization.Tables;

    public class LocalizedStringDatabase
    {
        private readonly Dictionary<string, StringTable> _tables = new Dictionary<string, StringTable>();

        /// <summary>Stand-in: the game's loaded table of this name (created when the game loads it).</summary>
        public StringTable AddTable(string name)
        {
            if (!_tables.TryGetValue(name, out StringTable table)) _tables[name] = table = new StringTable { TableCollectionName = name, name = name };
            return table;
        }
        /// <summary>
        /// The locale argument is ignored here, so each table name has one table shared by every
        /// locale, whereas Unity returns the table of the given locale, or of the selected locale
        /// when none is passed.
        /// </summary>
        public StringTable GetTable(TableReference tableReference, Locale locale = null)
            => tableReference.TableCollectionName != null && _tables.TryGetValue(tableReference.TableCollectionName, out StringTable t) ? t : null;
        public string GetLocalizedString(TableReference tableReference, TableEntryReference entry, Locale locale = null)
        {
            StringTableEntry e = GetTable(tableReference)?.GetEntry(entry.Key);
            return e != null ? e.Value : "No translation found for '" + entry.Key + "' in " + tableReference.TableCollectionName;
        }
        /// <summary>
        /// The table name is fixed here, while Unity reads the database's configured default table.
        /// </summary>
        public string GetLocalizedString(TableEntryReference entry) => GetLocalizedString("UI Text", entry);
    }

    public static class LocalizationSettings
    {
        private static Locale _selected;
        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();
        public static event Action<Locale> SelectedLocaleChanged;
        public static Locale SelectedLocale
        {
            get => _selected;
            set
            {
                if (_selected == value) return;
                _selected = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }
    }
}
