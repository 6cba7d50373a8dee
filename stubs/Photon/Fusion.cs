// Stand-in for Photon Fusion: one local peer that is both host and client. Network objects are plain
// GameObjects; each NetworkBehaviour gets its weaved state words; the runner ticks FixedUpdateNetwork once
// per frame and Render after Update; an RPC is delivered at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Fusion
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed partial class NetworkedAttribute : Attribute
    {
        public string OnChanged { get; set; }
        public string Default { get; set; }
    }

    /// <summary>Word offset and size of a weaved networked property.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed partial class NetworkedWeavedAttribute : Attribute
    {
        public NetworkedWeavedAttribute(int wordOffset, int wordCount) { WordOffset = wordOffset; WordCount = wordCount; }
        public int WordOffset { get; }
        public int WordCount { get; }
    }

    /// <summary>Number of state words a weaved NetworkBehaviour holds.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class NetworkBehaviourWeavedAttribute : Attribute
    {
        public NetworkBehaviourWeavedAttribute(int wordCount) { WordCount = wordCount; }
        public int WordCount { get; }
    }

    [Flags] public enum RpcSources { StateAuthority = 1, InputAuthority = 2, Proxies = 4, All = 7 }
    [Flags] public enum RpcTargets { StateAuthority = 1, InputAuthority = 2, Proxies = 4, All = 7 }
    public enum RpcChannel { Reliable, Unreliable }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed partial class RpcAttribute : Attribute
    {
        public RpcAttribute() : this(RpcSources.All, RpcTargets.All) { }
        public RpcAttribute(RpcSources sources, RpcTargets targets) { Sources = sources; Targets = targets; }
        public RpcSources Sources { get; }
        public RpcTargets Targets { get; }
        public RpcChannel Channel { get; set; }
        public bool InvokeLocal { get; set; } = true;
        public bool TickAligned { get; set; } = true;
    }

    /// <summary>What a delivered RPC knows of its sending: the player who sent it, None when this machine did.</summary>
    public partial struct RpcInfo
    {
        public PlayerRef Source;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed partial class NetworkRpcStaticWeavedInvokerAttribute : Attribute
    {
        public NetworkRpcStaticWeavedInvokerAttribute(string key) { Key = key; }
        public string Key { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed partial class NetworkRpcWeavedInvokerAttribute : Attribute
    {
        public NetworkRpcWeavedInvokerAttribute(int key, int sources, int targets) { Key = key; }
        public int Key { get; }
    }

    public enum SimulationStages { Forward, Resimulate }

    public enum ShutdownReason { Ok, Error, IncompatibleConfiguration, ServerInRoom, DisconnectedByPluginLogic, GameClosed, GameNotFound, MaxCcuReached, InvalidRegion, GameIdAlreadyExists, GameIsFull, InvalidAuthentication, CustomAuthenticationFailed, AuthenticationTicketExpired, PhotonCloudTimeout }

    public enum GameMode { Single = 1, Shared, Server, Host, Client, AutoHostOrClient }

    [Serializable]
    public partial struct PlayerRef : IEquatable<PlayerRef>
    {
        private readonly int _encoded;
        private PlayerRef(int encoded) { _encoded = encoded; }
        public static PlayerRef None => default;
        public static PlayerRef FromIndex(int index) => new PlayerRef(index + 1);
        public static PlayerRef FromEncoded(int encoded) => new PlayerRef(encoded);
        public int PlayerId => _encoded - 1;
        public int RawEncoded => _encoded;
        public bool IsNone => _encoded == 0;
        public bool IsRealPlayer => _encoded > 0;
        public bool IsValid => _encoded > 0;
        public static implicit operator int(PlayerRef player) => player.PlayerId;
        public static implicit operator PlayerRef(int playerId) => FromIndex(playerId);
        public static bool operator ==(PlayerRef a, PlayerRef b) => a._encoded == b._encoded;
        public static bool operator !=(PlayerRef a, PlayerRef b) => a._encoded != b._encoded;
        public bool Equals(PlayerRef other) => _encoded == other._encoded;
        public override bool Equals(object obj) => obj is PlayerRef p && Equals(p);
        public override int GetHashCode() => _encoded;
        public override string ToString() => IsNone ? "[Player:None]" : "[Player:" + PlayerId + "]";
    }

    [Serializable]
    public partial struct NetworkId : IEquatable<NetworkId>
    {
        public uint Raw;
        public bool IsValid => Raw != 0;
        public bool Equals(NetworkId other) => Raw == other.Raw;
        public override bool Equals(object obj) => obj is NetworkId n && Equals(n);
        public override int GetHashCode() => (int)Raw;
        public static bool operator ==(NetworkId a, NetworkId b) => a.Raw == b.Raw;
        public static bool operator !=(NetworkId a, NetworkId b) => a.Raw != b.Raw;
        public override string ToString() => "[Id:" + Raw + "]";
    }

    public partial struct NetworkBool : IEquatable<NetworkBool>
    {
        private readonly int _value;
        public NetworkBool(bool value) { _value = value ? 1 : 0; }
        public static implicit operator bool(NetworkBool value) => value._value == 1;
        public static implicit operator NetworkBool(bool value) => new NetworkBool(value);
        public bool Equals(NetworkBool other) => _value == other._value;
        public override bool Equals(object obj) => obj is NetworkBool b && Equals(b);
        public override int GetHashCode() => _value;
        public override string ToString() => (_value == 1).ToString();
    }

    /// <summary>A simulation tick number.</summary>
    public partial struct Tick : IEquatable<Tick>, IComparable<Tick>
    {
        public readonly int Raw;
        public Tick(int raw) { Raw = raw; }
        public static implicit operator int(Tick tick) => tick.Raw;
        public bool Equals(Tick other) => Raw == other.Raw;
        public override bool Equals(object obj) => obj is Tick t && Equals(t);
        public override int GetHashCode() => Raw;
        public int CompareTo(Tick other) => Raw.CompareTo(other.Raw);
        public override string ToString() => "[Tick:" + Raw + "]";
    }

    /// <summary>A timer counted in simulation time.</summary>
    public partial struct TickTimer
    {
        private readonly float _end;
        private readonly bool _running;
        private TickTimer(float end) { _end = end; _running = true; }
        public static TickTimer None => default;
        /// <summary>
        /// The timer ends at a time in seconds, not at a tick number as Fusion's timer does, so the
        /// delay is not rounded to whole ticks.
        /// </summary>
        public static TickTimer CreateFromSeconds(NetworkRunner runner, float delayInSeconds) => new TickTimer(runner.SimulationTime + delayInSeconds);
        public bool IsRunning => _running;
        public bool Expired(NetworkRunner runner) => _running && runner.SimulationTime >= _end;
        public bool ExpiredOrNotRunning(NetworkRunner runner) => !_running || Expired(runner);
        public float? RemainingTime(NetworkRunner runner) => _running ? Math.Max(0f, _end - runner.SimulationTime) : (float?)null;
    }

    public partial struct NetworkObjectGuid : IEquatable<NetworkObjectGuid>
    {
        private readonly Guid _guid;
        public NetworkObjectGuid(string guid) { _guid = Guid.Parse(guid); }
        public bool IsValid => _guid != Guid.Empty;
        public bool Equals(NetworkObjectGuid other) => _guid == other._guid;
        public override bool Equals(object obj) => obj is NetworkObjectGuid g && Equals(g);
        public override int GetHashCode() => _guid.GetHashCode();
        public override string ToString() => _guid.ToString();
    }

    public partial struct NetworkPrefabId : IEquatable<NetworkPrefabId>
    {
        public uint RawValue;
        public bool IsValid => RawValue != 0;
        public bool Equals(NetworkPrefabId other) => RawValue == other.RawValue;
        public override bool Equals(object obj) => obj is NetworkPrefabId p && Equals(p);
        public override int GetHashCode() => (int)RawValue;
    }

    public partial struct NetworkObjectPredictionKey { }

    public interface INetworkPrefabSource { NetworkObject Prefab { get; } }

    public partial class NetworkPrefabSourceStatic : INetworkPrefabSource
    {
        public NetworkObject PrefabReference;
        public NetworkObject Prefab => PrefabReference;
    }

    public sealed partial class NetworkPrefabTable
    {
        private readonly Dictionary<NetworkObjectGuid, NetworkPrefabId> _ids = new Dictionary<NetworkObjectGuid, NetworkPrefabId>();
        private readonly List<INetworkPrefabSource> _sources = new List<INetworkPrefabSource>();

        public bool TryAdd(NetworkObjectGuid guid, INetworkPrefabSource source, out NetworkPrefabId id)
        {
            if (_ids.ContainsKey(guid)) { id = default; return false; }
            _sources.Add(source);
            id = new NetworkPrefabId { RawValue = (uint)_sources.Count };
            _ids[guid] = id;
            return true;
        }

        public NetworkObject Load(NetworkPrefabId id, bool isSynchronous)
            => id.RawValue > 0 && id.RawValue <= _sources.Count ? _sources[(int)id.RawValue - 1].Prefab : null;
        public NetworkPrefabId GetId(NetworkObjectGuid guid) => _ids.TryGetValue(guid, out NetworkPrefabId id) ? id : default;
    }

    public sealed partial class NetworkProjectConfig
    {
        public static NetworkProjectConfig Global { get; } = new NetworkProjectConfig();
        public NetworkPrefabTable PrefabTable { get; } = new NetworkPrefabTable();
    }

    public delegate void OnBeforeSpawned(NetworkRunner runner, NetworkObject obj);

    /// <summary>Session properties are plain values (int, string, bool).</summary>
    public sealed partial class SessionProperty
    {
        public object PropertyValue { get; }
        private SessionProperty(object value) { PropertyValue = value; }
        public static implicit operator SessionProperty(int value) => new SessionProperty(value);
        public static implicit operator SessionProperty(string value) => new SessionProperty(value);
        public static implicit operator SessionProperty(bool value) => new SessionProperty(value);
        public static explicit operator int(SessionProperty p) => (int)p.PropertyValue;
        public static explicit operator string(SessionProperty p) => (string)p.PropertyValue;
        public static explicit operator bool(SessionProperty p) => (bool)p.PropertyValue;
        public override string ToString() => PropertyValue?.ToString();
    }

    public sealed partial class SessionInfo
    {
        private readonly Dictionary<string, SessionProperty> _properties = new Dictionary<string, SessionProperty>();
        public bool IsValid { get; internal set; } = true;
        public string Name { get; set; } = "Lycans";
        public int PlayerCount { get; internal set; }
        public int MaxPlayers { get; set; } = 12;
        public bool IsOpen { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public IReadOnlyDictionary<string, SessionProperty> Properties => _properties;
        public bool UpdateCustomProperties(Dictionary<string, SessionProperty> properties)
        {
            _properties.Clear();
            foreach (var kv in properties) _properties[kv.Key] = kv.Value;
            return true;
        }
    }

    public partial class SimulationBehaviour : MonoBehaviour
    {
        public NetworkRunner Runner { get; internal set; }
        public NetworkObject Object { get; internal set; }
        public virtual void FixedUpdateNetwork() { }
        public virtual void Render() { }
    }

    public partial class NetworkObject : MonoBehaviour
    {
        private static uint _nextId = 1;
        public NetworkId Id { get; internal set; }
        public NetworkRunner Runner { get; internal set; }
        public NetworkBehaviour[] NetworkedBehaviours;
        public NetworkObjectGuid NetworkGuid;
        public PlayerRef InputAuthority { get; internal set; }
        public PlayerRef StateAuthority => Runner != null ? Runner.LocalPlayer : PlayerRef.None;
        /// <summary>The one local peer is the host: it holds state authority over every object (not while it plays a client, NetworkRunner.AsClient).</summary>
        public bool HasStateAuthority => Runner != null && !Runner.AsClient;
        public bool HasInputAuthority => Runner != null && InputAuthority == Runner.LocalPlayer;
        public bool IsValid => Runner != null && Id.IsValid && this;
        /// <summary>
        /// Always false in this stub, unlike Fusion, where an object that this peer has neither
        /// state nor input authority over is a proxy.
        /// </summary>
        public bool IsProxy => false;
        public void AssignInputAuthority(PlayerRef player) { InputAuthority = player; }
        public void RemoveInputAuthority() { InputAuthority = PlayerRef.None; }
        /// <summary>
        /// Empty in this stub; in Fusion this asks for state authority over the object in shared
        /// mode.
        /// </summary>
        public void RequestStateAuthority() { }

        internal void Attach(NetworkRunner runner, PlayerRef inputAuthority)
        {
            Runner = runner;
            InputAuthority = inputAuthority;
            Id = new NetworkId { Raw = _nextId++ };
            NetworkedBehaviours = GetComponentsInChildren<NetworkBehaviour>(true);
            foreach (NetworkBehaviour behaviour in NetworkedBehaviours) behaviour.Attach(this);
        }
    }

    public abstract unsafe partial class NetworkBehaviour : SimulationBehaviour
    {
        private IntPtr _words;
        /// <summary>The behaviour's weaved state words (NetworkBehaviourWeaved), zeroed at spawn.</summary>
        public int* Ptr => (int*)_words;
        public NetworkId Id => Object != null ? Object.Id : default;
        public bool HasStateAuthority => Object != null && Object.HasStateAuthority;
        public bool HasInputAuthority => Object != null && Object.HasInputAuthority;
        public bool StateBufferIsValid => _words != IntPtr.Zero;
        /// <summary>Set by a weaved RPC while it runs as the delivered call.</summary>
        public bool InvokeRpc;
        /// <summary>
        /// Always false in this stub, unlike Fusion, where a behaviour on a proxy object reports
        /// true.
        /// </summary>
        public bool IsProxy => false;

        internal void Attach(NetworkObject owner)
        {
            Object = owner;
            Runner = owner.Runner;
            int words = 0;
            for (Type t = GetType(); t != null && words == 0; t = t.BaseType)
                if (Attribute.GetCustomAttribute(t, typeof(NetworkBehaviourWeavedAttribute), false) is NetworkBehaviourWeavedAttribute weaved)
                    words = weaved.WordCount;
            int bytes = Math.Max(1, words) * 4;
            _words = Marshal.AllocHGlobal(bytes);
            for (int i = 0; i < bytes; i++) ((byte*)_words)[i] = 0;
        }

        internal void Detach() { Object = null; Runner = null; }

        public virtual void Spawned() { }
        public virtual void Despawned(NetworkRunner runner, bool hasState) { }
        public bool GetInput<T>(out T input) where T : struct, INetworkInput
        {
            if (Runner != null && Object != null && Runner.TryGetInput(Object.InputAuthority, out input)) return true;
            input = default;
            return false;
        }
    }

    public interface INetworkInput { }

    public unsafe partial struct SimulationMessage
    {
        public const int SIZE = 8;
        public int Offset;
        public int Capacity;
        internal int Flags;
        internal byte* Data;

        public static SimulationMessage* Allocate(Simulation simulation, int capacity)
        {
            var message = (SimulationMessage*)Marshal.AllocHGlobal(sizeof(SimulationMessage));
            message->Offset = 0;
            message->Capacity = capacity;
            message->Flags = 0;
            message->Data = (byte*)Marshal.AllocHGlobal(capacity);
            for (int i = 0; i < capacity; i++) message->Data[i] = 0;
            return message;
        }
        public static byte* GetData(SimulationMessage* message) => message->Data;
        public void SetStatic() { Flags |= 1; }
        public bool IsStatic => (Flags & 1) != 0;
        internal static void Free(SimulationMessage* message)
        {
            Marshal.FreeHGlobal((IntPtr)message->Data);
            Marshal.FreeHGlobal((IntPtr)message);
        }
    }

    /// <summary>An RPC header: the RPC's static index, written as one 4-byte word plus a 2-byte size tag.</summary>
    public unsafe partial struct RpcHeader
    {
        public const int SIZE = 6;
        public int StaticRpcIndex;
        public static RpcHeader Create(int staticRpcIndex) => new RpcHeader { StaticRpcIndex = staticRpcIndex };
        public static int Write(RpcHeader header, byte* data)
        {
            *(int*)data = header.StaticRpcIndex;
            *(short*)(data + 4) = SIZE;
            return SIZE;
        }
        public static RpcHeader Read(byte* data, out int size) { size = ReadSize(data); return new RpcHeader { StaticRpcIndex = *(int*)data }; }
        public static int ReadSize(byte* data) => *(short*)(data + 4);
    }

    public sealed partial class Simulation { }

    public static partial class NetworkBehaviourUtils
    {
        /// <summary>True while a weaved RPC invoker runs the delivered call.</summary>
        public static bool InvokeRpc;
        private static readonly List<string> StaticRpcs = new List<string>();

        /// <summary>
        /// An unknown key is added and given the next free index instead of making the call throw
        /// as in Fusion, so indices follow the order in which keys are first asked for.
        /// </summary>
        public static int GetRpcStaticIndexOrThrow(string key)
        {
            if (!StaticRpcs.Contains(key)) StaticRpcs.Add(key);
            return StaticRpcs.IndexOf(key);
        }
        internal static string StaticRpcKey(int index) => index >= 0 && index < StaticRpcs.Count ? StaticRpcs[index] : null;
    }

    public partial class NetworkTransform : NetworkBehaviour
    {
        /// <summary>
        /// Only moves the transform in this stub; Fusion's Teleport also makes the move skip
        /// interpolation.
        /// </summary>
        public void Teleport(Vector3? position = null, Quaternion? rotation = null)
        {
            if (position.HasValue) transform.position = position.Value;
            if (rotation.HasValue) transform.rotation = rotation.Value;
        }
    }
}
