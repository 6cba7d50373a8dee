// Stand-in for Fusion's networked values: fixed-capacity strings, input buttons, and the Changed<T> handed to
// OnChanged callbacks. Plain values: one local peer.
using System;

namespace Fusion
{
    /// <summary>Marks a struct that may travel in the network state.</summary>
    public interface INetworkStruct { }

    /// <summary>A capacity for NetworkString&lt;TSize&gt;.</summary>
    public interface IFixedStorage { int Capacity { get; } }
    public partial struct _16 : IFixedStorage { public int Capacity => 16; }
    public partial struct _32 : IFixedStorage { public int Capacity => 32; }
    public partial struct _64 : IFixedStorage { public int Capacity => 64; }

    /// <summary>A string of at most TSize characters (longer text is cut).</summary>
    public partial struct NetworkString<TSize> : IEquatable<NetworkString<TSize>>, INetworkStruct where TSize : unmanaged, IFixedStorage
    {
        private string _value;

        public NetworkString(string value) { _value = Cut(value); }

        public static int Capacity => default(TSize).Capacity;
        public string Value { get => _value ?? ""; set => _value = Cut(value); }
        public int Length => Value.Length;

        private static string Cut(string value) => value == null ? "" : value.Length > Capacity ? value.Substring(0, Capacity) : value;

        public static implicit operator NetworkString<TSize>(string value) => new NetworkString<TSize>(value);
        public static implicit operator string(NetworkString<TSize> value) => value.Value;
        public static bool operator ==(NetworkString<TSize> a, NetworkString<TSize> b) => a.Value == b.Value;
        public static bool operator !=(NetworkString<TSize> a, NetworkString<TSize> b) => a.Value != b.Value;
        public bool Equals(NetworkString<TSize> other) => Value == other.Value;
        public override bool Equals(object obj) => obj is NetworkString<TSize> s && Equals(s);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value;
    }

    /// <summary>Up to 32 buttons, one bit each (bit = the button enum's value).</summary>
    public partial struct NetworkButtons : IEquatable<NetworkButtons>, INetworkStruct
    {
        private int _bits;

        public NetworkButtons(int bits) { _bits = bits; }
        public int Bits => _bits;

        public bool IsSet<T>(T button) where T : struct, Enum => (_bits & (1 << Convert.ToInt32(button))) != 0;
        public void Set<T>(T button, bool state) where T : struct, Enum
        {
            int bit = 1 << Convert.ToInt32(button);
            _bits = state ? _bits | bit : _bits & ~bit;
        }
        /// <summary>The buttons down now that were up in <paramref name="previous"/>.</summary>
        public NetworkButtons GetPressed(NetworkButtons previous) => new NetworkButtons(_bits & ~previous._bits);
        /// <summary>The buttons up now that were down in <paramref name="previous"/>.</summary>
        public NetworkButtons GetReleased(NetworkButtons previous) => new NetworkButtons(previous._bits & ~_bits);
        public bool WasPressed<T>(NetworkButtons previous, T button) where T : struct, Enum => GetPressed(previous).IsSet(button);
        public bool WasReleased<T>(NetworkButtons previous, T button) where T : struct, Enum => GetReleased(previous).IsSet(button);

        public bool Equals(NetworkButtons other) => _bits == other._bits;
        public override bool Equals(object obj) => obj is NetworkButtons b && Equals(b);
        public override int GetHashCode() => _bits;
    }

    /// <summary>What an OnChanged callback receives: the behaviour, which can show its old or its new values.</summary>
    public partial struct Changed<T> where T : NetworkBehaviour
    {
        private readonly Action _loadOld;
        private readonly Action _loadNew;

        public Changed(T behaviour, Action loadOld, Action loadNew)
        {
            Behaviour = behaviour;
            _loadOld = loadOld;
            _loadNew = loadNew;
        }

        public T Behaviour { get; }
        /// <summary>The behaviour shows the values from before the change.</summary>
        public void LoadOld() => _loadOld?.Invoke();
        /// <summary>The behaviour shows its current values again.</summary>
        public void LoadNew() => _loadNew?.Invoke();
    }

    /// <summary>The session's network events, told to the callbacks on the runner's GameObject.</summary>
    public interface INetworkRunnerCallbacks
    {
        void OnShutdown(NetworkRunner runner, ShutdownReason reason);
    }
}
