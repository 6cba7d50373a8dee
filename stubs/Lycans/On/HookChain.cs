// Stand-in for the plumbing behind MonoMod's HookGen events: each hooked stand-in method runs through its
// chain, the hook added last running first and calling the ones before it, the stand-in's own body last.
using System;
using System.Linq;

namespace On
{
    internal static partial class HookChain
    {
        internal static T[] Of<T>(T hooks) where T : Delegate => hooks == null ? new T[0] : hooks.GetInvocationList().Cast<T>().ToArray();
    }
}
