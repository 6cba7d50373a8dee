// Stand-in for Fusion's NetworkRunner: one local peer that is host (server) and player at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Fusion
{
    public unsafe partial class NetworkRunner : SimulationBehaviour
    {
        private readonly List<NetworkObject> _objects = new List<NetworkObject>();
        private readonly List<PlayerRef> _players = new List<PlayerRef>();
        private readonly Dictionary<PlayerRef, INetworkInput> _inputs = new Dictionary<PlayerRef, INetworkInput>();
        private readonly HashSet<PlayerRef> _remote = new HashSet<PlayerRef>();

        public static IEnumerable<NetworkRunner> Instances => FindObjectsOfType<NetworkRunner>();

        public bool IsServer => IsRunning && !AsClient;
        public bool IsClient => IsRunning && AsClient;
        /// <summary>Stand-in: the local machine sees itself as a client of a session hosted elsewhere (not the
        /// server, no state authority) until set back; what it sends to the host is kept in SentRpcs.</summary>
        public bool AsClient { get; set; }
        public bool IsPlayer => IsRunning;
        public bool IsHostPlayer(PlayerRef player) => player == LocalPlayer;
        public bool IsSinglePlayer => false;
        public bool IsSharedModeMasterClient => false;
        public bool IsRunning { get; private set; }
        public bool IsShutdown => !IsRunning;
        /// <summary>
        /// Fixed to Host in this stub, unlike Fusion, which reports the mode the runner was started
        /// in; IsSinglePlayer and IsSharedModeMasterClient above are likewise always false here.
        /// </summary>
        public GameMode GameMode => GameMode.Host;
        public PlayerRef LocalPlayer { get; private set; }
        public Tick Tick { get; private set; }
        public float DeltaTime => Time.fixedDeltaTime;
        public float SimulationTime { get; private set; }
        public float LocalRenderTime => SimulationTime;
        public SimulationStages Stage => SimulationStages.Forward;
        /// <summary>
        /// Fixed values in this stub: with no resimulation every tick runs forward, whereas in
        /// Fusion these change while a client resimulates ticks.
        /// </summary>
        public bool IsForward => true;
        public bool IsResimulation => false;
        public bool IsFirstTick => true;
        public SessionInfo SessionInfo { get; } = new SessionInfo();
        public Simulation Simulation { get; } = new Simulation();
        public IEnumerable<PlayerRef> ActivePlayers => _players;
        public IReadOnlyList<NetworkObject> Objects => _objects;

        /// <summary>Stand-in: starts the session as host, the local player being the first to join.</summary>
        public PlayerRef StartHost()
        {
            IsRunning = true;
            LocalPlayer = AddPlayer(false);
            return LocalPlayer;
        }

        /// <summary>Stand-in: a player joins; remote ones stand for other machines' players.</summary>
        public PlayerRef AddPlayer(bool remote = true)
        {
            PlayerRef player = PlayerRef.FromIndex(_players.Count == 0 ? 0 : _players.Max(p => p.PlayerId) + 1);
            _players.Add(player);
            if (remote) _remote.Add(player);
            SessionInfo.PlayerCount = _players.Count;
            return player;
        }

        /// <summary>Stand-in: the input that a player's machine sends for the next ticks.</summary>
        public void SetInput(PlayerRef player, INetworkInput input) { _inputs[player] = input; }
        /// <summary>A player's input for this tick; a player whose machine sent none is idle (default input).</summary>
        internal bool TryGetInput<T>(PlayerRef player, out T input) where T : struct, INetworkInput
        {
            if (_inputs.TryGetValue(player, out INetworkInput value) && value is T typed) { input = typed; return true; }
            input = default;
            return _players.Contains(player);
        }

        public bool HasAnyActiveConnections() => _remote.Count > 0;

        public event Action<NetworkRunner, PlayerRef> PlayerLeft;

        public void Disconnect(PlayerRef player)
        {
            if (!_players.Remove(player)) return;
            _remote.Remove(player);
            _inputs.Remove(player);
            SessionInfo.PlayerCount = _players.Count;
            PlayerLeft?.Invoke(this, player);
        }

        /// <summary>
        /// Runs at once and returns nothing, unlike Fusion's Shutdown, which returns a Task that
        /// completes when the shutdown has finished.
        /// </summary>
        public void Shutdown(bool destroyGameObject = true, ShutdownReason shutdownReason = ShutdownReason.Ok, bool forceShutdownProcedure = false)
        {
            foreach (NetworkObject obj in _objects.ToArray()) Despawn(obj);
            IsRunning = false;
            _players.Clear();
            _remote.Clear();
            foreach (INetworkRunnerCallbacks callbacks in GetComponents<MonoBehaviour>().OfType<INetworkRunnerCallbacks>())
            {
                try { callbacks.OnShutdown(this, shutdownReason); }
                catch (Exception e) { Debug.LogException(e); }
            }
            if (destroyGameObject) Destroy(gameObject);
        }

        /// <summary>
        /// The predictionKey argument is ignored in this stub; Fusion uses it to match a client's
        /// predicted spawn.
        /// </summary>
        public NetworkObject Spawn(NetworkObject prefab, Vector3? position = null, Quaternion? rotation = null,
            PlayerRef? inputAuthority = null, OnBeforeSpawned onBeforeSpawned = null,
            NetworkObjectPredictionKey? predictionKey = null, bool activate = true)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            GameObject copy = Instantiate(prefab.gameObject);
            copy.name = prefab.gameObject.name;
            copy.SetActive(false);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            NetworkObject obj = copy.GetComponent<NetworkObject>();
            obj.NetworkGuid = prefab.NetworkGuid;
            Register(obj, inputAuthority ?? PlayerRef.None);
            onBeforeSpawned?.Invoke(this, obj);
            if (activate || onBeforeSpawned == null) copy.SetActive(true);
            Spawned(obj);
            return obj;
        }

        public NetworkObject Spawn(GameObject prefab, Vector3? position = null, Quaternion? rotation = null,
            PlayerRef? inputAuthority = null, OnBeforeSpawned onBeforeSpawned = null,
            NetworkObjectPredictionKey? predictionKey = null, bool activate = true)
            => Spawn(prefab.GetComponent<NetworkObject>() ?? prefab.AddComponent<NetworkObject>(), position, rotation, inputAuthority, onBeforeSpawned, predictionKey, activate);

        public NetworkObject Spawn(NetworkPrefabId typeId, Vector3? position = null, Quaternion? rotation = null,
            PlayerRef? inputAuthority = null, OnBeforeSpawned onBeforeSpawned = null,
            NetworkObjectPredictionKey? predictionKey = null, bool activate = true)
        {
            NetworkObject prefab = NetworkProjectConfig.Global.PrefabTable.Load(typeId, true);
            return prefab == null ? null : Spawn(prefab, position, rotation, inputAuthority, onBeforeSpawned, predictionKey, activate);
        }

        public T Spawn<T>(T prefab, Vector3? position = null, Quaternion? rotation = null,
            PlayerRef? inputAuthority = null, OnBeforeSpawned onBeforeSpawned = null,
            NetworkObjectPredictionKey? predictionKey = null, bool activate = true) where T : SimulationBehaviour
        {
            NetworkObject obj = Spawn(prefab.GetComponent<NetworkObject>() ?? prefab.gameObject.AddComponent<NetworkObject>(),
                position, rotation, inputAuthority, onBeforeSpawned, predictionKey, activate);
            return obj.GetComponent<T>();
        }

        /// <summary>Stand-in: makes an object that is already in the scene a network object of this runner.</summary>
        public NetworkObject Attach(GameObject sceneObject, PlayerRef inputAuthority = default)
        {
            NetworkObject obj = sceneObject.GetComponent<NetworkObject>() ?? sceneObject.AddComponent<NetworkObject>();
            Register(obj, inputAuthority);
            Spawned(obj);
            return obj;
        }

        private void Register(NetworkObject obj, PlayerRef inputAuthority)
        {
            obj.Attach(this, inputAuthority);
            _objects.Add(obj);
        }

        private static void Spawned(NetworkObject obj)
        {
            foreach (NetworkBehaviour behaviour in obj.NetworkedBehaviours)
            {
                try { behaviour.Spawned(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public void Despawn(NetworkObject obj, bool allowPredicted = false)
        {
            if (obj == null || !_objects.Remove(obj)) return;
            foreach (NetworkBehaviour behaviour in obj.NetworkedBehaviours)
            {
                try { behaviour.Despawned(this, true); }
                catch (Exception e) { Debug.LogException(e); }
                behaviour.Detach();
            }
            obj.Runner = null;
            Destroy(obj.gameObject);
        }

        public NetworkObject FindObject(NetworkId id) => _objects.FirstOrDefault(o => o.Id == id);
        public bool TryFindObject(NetworkId id, out NetworkObject obj) { obj = FindObject(id); return obj != null; }

        /// <summary>Stand-in: the hand-woven static RPCs this machine sent to the others (the last 65536, whole messages).</summary>
        public List<byte[]> SentRpcs { get; } = new List<byte[]>();

        /// <summary>
        /// Sends a hand-woven static RPC to the other machines: the host's goes to the clients, never back to the
        /// host; a client's (AsClient) to the host. The stand-in has no other machine in this process: the message
        /// is kept in SentRpcs, where a test may take it and hand it to ReceiveRpc as the other machine gets it.
        /// </summary>
        public void SendRpc(SimulationMessage* message)
        {
            var copy = new byte[message->Capacity];
            Marshal.Copy((IntPtr)SimulationMessage.GetData(message), copy, 0, copy.Length);
            SimulationMessage.Free(message);
            SentRpcs.Add(copy);
            if (SentRpcs.Count > 65536) SentRpcs.RemoveAt(0);
        }

        /// <summary>Stand-in: a static RPC message arrives from another machine (e.g. a client's request to the host): its weaved invoker runs it.</summary>
        public void ReceiveRpc(byte[] bytes)
        {
            SimulationMessage* message = SimulationMessage.Allocate(Simulation, bytes.Length);
            Marshal.Copy(bytes, 0, (IntPtr)SimulationMessage.GetData(message), bytes.Length);
            message->SetStatic();
            string key = NetworkBehaviourUtils.StaticRpcKey(RpcHeader.Read(SimulationMessage.GetData(message), out _).StaticRpcIndex);
            MethodInfo invoker = key == null ? null : Invoker(key);
            try
            {
                if (invoker != null) invoker.Invoke(null, new object[] { this, Pointer.Box(message, typeof(SimulationMessage*)) });
            }
            finally { SimulationMessage.Free(message); }
        }

        private static readonly Dictionary<string, MethodInfo> Invokers = new Dictionary<string, MethodInfo>();

        /// <summary>The weaved invoker of a static RPC, found among the loaded assemblies (types that cannot load are skipped).</summary>
        private static MethodInfo Invoker(string key)
        {
            if (Invokers.TryGetValue(key, out MethodInfo found)) return found;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch (Exception) { continue; }
                foreach (Type type in types)
                {
                    try
                    {
                        foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (method.GetCustomAttribute<NetworkRpcStaticWeavedInvokerAttribute>()?.Key == key) return Invokers[key] = method;
                    }
                    catch (Exception) { }
                }
            }
            return null;
        }

        /// <summary>
        /// One forward tick per Unity FixedUpdate with no rollback, unlike Fusion, which decides
        /// how many ticks to run each frame and resimulates on clients.
        /// </summary>
        private void FixedUpdate()
        {
            if (!IsRunning) return;
            Tick = new Tick(Tick.Raw + 1);
            SimulationTime += DeltaTime;
            foreach (NetworkObject obj in _objects.ToArray())
                if (obj != null && obj.gameObject.activeInHierarchy)
                    foreach (NetworkBehaviour behaviour in obj.NetworkedBehaviours)
                        if (behaviour != null && behaviour.isActiveAndEnabled) Run(behaviour.FixedUpdateNetwork);
        }

        private void LateUpdate()
        {
            if (!IsRunning) return;
            foreach (NetworkObject obj in _objects.ToArray())
                if (obj != null && obj.gameObject.activeInHierarchy)
                    foreach (NetworkBehaviour behaviour in obj.NetworkedBehaviours)
                        if (behaviour != null && behaviour.isActiveAndEnabled) Run(behaviour.Render);
        }

        private static void Run(Action step)
        {
            try { step(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
