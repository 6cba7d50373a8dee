using System;
using System.Collections.Generic;
using Fusion;
using UnityEngine;

namespace LycansMods.Shared
{
    /// <summary>
    /// Le transporteur commun de l'état réseau des mods : un seul objet réseau (<see cref="Carrier"/>)
    /// qui porte un NetworkBehaviour par type enregistré. Chaque mod enregistre ses types dans son
    /// Awake ; au premier GameManager.Spawned, le préfab du transporteur est construit avec tous ces
    /// types (même GUID sur chaque machine qui a les mêmes mods, tiré de leurs noms), puis l'hôte le
    /// fait apparaître dans la partie. Un mod lit son état par
    /// <c>ModNetworkHub.Carrier?.GetComponent&lt;MonEtat&gt;()</c> : null tant qu'il n'existe pas.
    /// </summary>
    public static class ModNetworkHub
    {
        private const string TypesKey = "lycans.mods.hub.types";

        private static GameObject _prefab;
        private static NetworkPrefabId _prefabId;
        private static bool _installed;

        /// <summary>L'objet réseau en jeu qui porte les états des mods (null hors partie).</summary>
        public static NetworkObject Carrier { get; internal set; }

        /// <summary>Les types enregistrés, par nom complet dans l'ordre ordinal : la signature réseau des mods.</summary>
        public static IEnumerable<string> RegisteredTypeNames
        {
            get { return Types().Keys; }
        }

        public static void Register<T>() where T : NetworkBehaviour
        {
            Type type = typeof(T);
            SortedDictionary<string, Type> types = Types();
            if (types.ContainsKey(type.FullName)) return;
            if (_prefab != null)
            {
                // Le préfab est figé dès sa construction : un type arrivé après n'y est pas.
                Log.Error("[ModNetworkHub] " + type.FullName + " enregistré après la construction du transporteur : absent du réseau.");
                return;
            }
            types[type.FullName] = type;
            if (_installed) return;
            _installed = true;
            On.GameManager.Spawned += (orig, self) =>
            {
                orig(self);
                try { SpawnCarrier(self); }
                catch (Exception e) { Log.Error("[ModNetworkHub] Transporteur non créé : " + e); }
            };
        }

        private static void SpawnCarrier(GameManager game)
        {
            BuildPrefab();
            NetworkRunner runner = game.Runner;
            // Seul l'hôte le fait apparaître ; les clients le reçoivent par le réseau.
            if (runner == null || !runner.IsServer || Carrier != null || !_prefabId.IsValid) return;
            runner.Spawn(_prefabId, Vector3.zero, Quaternion.identity, null, (r, obj) => obj.gameObject.SetActive(true));
            Log.Info("[ModNetworkHub] Transporteur en jeu (" + Types().Count + " état(s) de mods).");
        }

        private static void BuildPrefab()
        {
            if (_prefab != null) return;
            _prefab = new GameObject("LycansModNetworkCarrier");
            // Inactif : le modèle ne vit pas, seules ses copies en jeu s'activent.
            _prefab.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_prefab);
            NetworkObject networkObject = _prefab.AddComponent<NetworkObject>();
            _prefab.AddComponent<ModNetworkCarrier>();
            foreach (Type type in Types().Values) _prefab.AddComponent(type);
            networkObject.NetworkedBehaviours = _prefab.GetComponents<NetworkBehaviour>();
            networkObject.NetworkGuid = new NetworkObjectGuid(ToGuid("lycans.hub." + string.Join("|", RegisteredTypeNames)).ToString());
            NetworkPrefabSourceStatic source = new NetworkPrefabSourceStatic { PrefabReference = networkObject };
            if (!NetworkProjectConfig.Global.PrefabTable.TryAdd(networkObject.NetworkGuid, source, out _prefabId))
                Log.Error("[ModNetworkHub] Préfab du transporteur déjà présent dans la table Fusion.");
        }

        private static SortedDictionary<string, Type> Types()
        {
            SortedDictionary<string, Type> types = AppDomain.CurrentDomain.GetData(TypesKey) as SortedDictionary<string, Type>;
            if (types == null)
            {
                types = new SortedDictionary<string, Type>(StringComparer.Ordinal);
                AppDomain.CurrentDomain.SetData(TypesKey, types);
            }
            return types;
        }

        private static Guid ToGuid(string value)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value)));
        }
    }

    /// <summary>Marque le transporteur en jeu : il se fait connaître à son apparition, sur chaque machine.</summary>
    [NetworkBehaviourWeaved(0)]
    internal sealed class ModNetworkCarrier : NetworkBehaviour
    {
        public override void Spawned()
        {
            ModNetworkHub.Carrier = Object;
        }

        public override void Despawned(NetworkRunner runner, bool hasState)
        {
            if (ModNetworkHub.Carrier == Object) ModNetworkHub.Carrier = null;
        }
    }
}
