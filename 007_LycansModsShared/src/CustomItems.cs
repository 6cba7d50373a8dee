using System;
using System.Collections.Generic;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Objets ajoutés par les mods. Un mod déclare la classe de son objet (un Item), son modèle et
    /// quand il apparaît ; Lycans Core en fait un préfab réseau (GUID tiré de la clé, le même sur
    /// chaque machine), le met dans le tirage des objets cachés et le fait apparaître
    /// (<see cref="Spawn"/>, publié par <see cref="PublishSpawn"/>). Registres par AppDomain, triés
    /// par clé : les index d'une machine à l'autre correspondent.
    /// </summary>
    public static class CustomItems
    {
        // [type de l'Item, modèle (Func<GameObject>), échelle du modèle, apparaît (Func<bool>)]
        private const string DefinitionsKey = "lycans.mods.items.definitions";
        // [icône (Func<Sprite>), nom fr, nom en]
        private const string InfosKey = "lycans.mods.items.infos";
        private const string SpawnKey = "lycans.mods.items.spawn";

        /// <summary>
        /// enabled : lu à chaque tirage, l'objet n'apparaît que tant qu'il renvoie vrai. Une même clé
        /// redéclarée remplace la précédente.
        /// </summary>
        public static void Define(string key, Type itemType, Func<GameObject> visual, float visualScale, Func<bool> enabled)
        {
            Definitions()[key] = new object[] { itemType, visual, visualScale, enabled ?? (() => true) };
        }

        /// <summary>Icône et nom affiché (boutiques, mains).</summary>
        public static void DefineInfo(string key, Func<Sprite> icon, string nameFr, string nameEn)
        {
            Infos()[key] = new object[] { icon, nameFr, nameEn };
        }

        /// <summary>La clé de l'objet de mod de ce type, sinon null (objet du jeu).</summary>
        public static string KeyOf(Item item)
        {
            if (item == null) return null;
            Type type = item.GetType();
            foreach (KeyValuePair<string, object[]> definition in Definitions())
                if ((Type)definition.Value[0] == type) return definition.Key;
            return null;
        }

        public static Sprite IconOf(string key)
        {
            object[] info;
            if (key == null || !Infos().TryGetValue(key, out info) || !(info[0] is Func<Sprite> icon)) return null;
            try { return icon(); }
            catch (Exception e) { Log.Warning("[Items] Icône de « " + key + " » en erreur : " + e.Message); return null; }
        }

        /// <summary>Le nom dans la langue des mods ; la clé elle-même sans DefineInfo.</summary>
        public static string NameOf(string key)
        {
            object[] info;
            if (key == null || !Infos().TryGetValue(key, out info)) return key;
            return Translations.Text((string)info[1], (string)info[2]);
        }

        /// <summary>
        /// Fait apparaître l'objet de cette clé (hôte seulement) ; null sur un client, sans Lycans
        /// Core, ou pour une clé non enregistrée.
        /// </summary>
        public static Item Spawn(string key, Vector3 position, Quaternion rotation)
        {
            Func<string, Vector3, Quaternion, Item> spawn = AppDomain.CurrentDomain.GetData(SpawnKey) as Func<string, Vector3, Quaternion, Item>;
            return spawn != null ? spawn(key, position, rotation) : null;
        }

        /// <summary>Publié par Lycans Core.</summary>
        public static void PublishSpawn(Func<string, Vector3, Quaternion, Item> spawn)
        {
            AppDomain.CurrentDomain.SetData(SpawnKey, spawn);
        }

        public static SortedDictionary<string, object[]> Definitions()
        {
            return Table(DefinitionsKey);
        }

        private static SortedDictionary<string, object[]> Infos()
        {
            return Table(InfosKey);
        }

        private static SortedDictionary<string, object[]> Table(string key)
        {
            SortedDictionary<string, object[]> table = AppDomain.CurrentDomain.GetData(key) as SortedDictionary<string, object[]>;
            if (table == null)
            {
                table = new SortedDictionary<string, object[]>(StringComparer.Ordinal);
                AppDomain.CurrentDomain.SetData(key, table);
            }
            return table;
        }
    }
}
