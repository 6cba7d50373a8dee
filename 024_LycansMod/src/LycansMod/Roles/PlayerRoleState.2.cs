/*
 * Keeps two networked ints per player slot in Fusion state: the extended primary role and the
 * secondary role. Plugin registers the twelve sealed subclasses and looks each one up by its type
 * on one carrier object, so every slot is its own component.
 */
using Fusion;
using LycansMods.Shared;

namespace LycansMod.Roles
{
    [NetworkBehaviourWeaved(2)]
    public class PlayerRoleState : NetworkBehaviour
    {
        /// <summary>
        /// Role uses word 0 and Secondary uses word 1 of the two-word block that
        /// NetworkBehaviourWeaved(2) declares. Both are read and written as ints through Ptr and
        /// cast to ExtendedRole.
        /// </summary>
        [Networked, NetworkedWeaved(0, 1)]
        public unsafe ExtendedRole Role
        {
            get { return (ExtendedRole)NetworkedWeaving.GetInt(Ptr, 0); }
            set { NetworkedWeaving.SetInt(Ptr, 0, (int)value); }
        }

        [Networked, NetworkedWeaved(1, 1)]
        public unsafe ExtendedRole Secondary
        {
            get { return (ExtendedRole)NetworkedWeaving.GetInt(Ptr, 1); }
            set { NetworkedWeaving.SetInt(Ptr, 1, (int)value); }
        }
    }

    /// <summary>
    /// Each slot needs its own class here, plus matching entries in Plugin's SlotCount, its
    /// Register calls and GetSlot.
    /// </summary>
    [NetworkBehaviourWeaved(2)] public sealed class PlayerRoleState0 : PlayerRoleState { }
    [NetworkBehaviourWeaved(2)] public sealed class PlayerRoleState1 : PlayerRoleState { }
    [NetworkBehaviourWeaved(2)] public sealed class PlayerRoleState2 : PlayerRoleState { }
    [NetworkBehaviourWeaved(2)] public sealed class PlayerRoleState3 : PlayerRoleState { }
    [NetworkBehaviourWeaved(2)] public sealed class PlayerRoleState4 : PlayerRoleState { }
    [NetworkBehaviourWeaved(2)] public sealed class PlayerRoleState5 : PlayerRoleState { }
    [NetworkBehaviourWeaved(2)] public sealed class PlayerRoleState6 : PlayerRoleState { }
    [NetworkBehaviourWeaved(2)] public sealed class PlayerRoleState7 : PlayerRoleState { }
    [NetworkBehaviourWeaved(2)] public sealed class PlayerRoleState8 : PlayerRoleState { }
    [NetworkBehaviourWeaved(2)] public sealed class PlayerRoleState9 : PlayerRoleState { }
    [NetworkBehaviourWeaved(2)] public sealed class PlayerRoleState10 : PlayerRoleState { }
    [NetworkBehaviourWeaved(2)] public sealed class PlayerRoleState11 : PlayerRoleState { }
}
