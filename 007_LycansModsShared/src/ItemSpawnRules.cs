using System;
using System.Collections.Generic;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Apparition des objets cachés (<c>GameManager.SpawnRandomItems</c>), sur l'hôte.
    /// data = { prefabs:List&lt;Item&gt;, custom:Dictionary&lt;clé, apparition(position, rotation)&gt;,
    /// bullets, cancel } — prefabs : les objets du jeu tirés au sort ; custom : les objets des mods,
    /// tirés avec eux ; bullets : les balles des chasseurs apparaissent aussi.
    /// </summary>
    public static class ItemSpawnRules
    {
        /// <summary>Une copie de la liste du jeu : une étape peut en retirer sans toucher au jeu.</summary>
        public static IDictionary<string, object> NewData(GameManager game)
        {
            return new Dictionary<string, object>
            {
                ["prefabs"] = new List<Item>(game.spawnableItemPrefabs),
                ["custom"] = new Dictionary<string, Action<Vector3, Quaternion>>(),
                ["bullets"] = HookPipeline.True,
                ["cancel"] = HookPipeline.False
            };
        }
    }
}
