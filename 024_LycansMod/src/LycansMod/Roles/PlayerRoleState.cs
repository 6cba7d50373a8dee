/*
 * Holds one player slot's extended primary role and secondary role as networked state. Each
 * behaviour stores two ints, which the properties read and write directly through the weaved state
 * pointer. The twelve sealed subclasses add nothing except a distinct type. That lets twelve of
 * these behaviours sit on one object, where each can be found by its own GetComponent lookup, one
 * per slot.
 */
using Fusion;
using LycansMods.Shared;

namespace LycansMod.Roles
{
    [NetworkBehaviourWeaved(2)]
    public class PlayerRoleState : NetworkBehaviour
    {
        [Networked]
        [NetworkedWeaved(0, 1)]
        public unsafe ExtendedRole Role
        {
            // Role lives in word 0 and Secondary in word 1 of this behaviour's block. Reading
            // casts the stored int straight back to the enum without any range check.
            get { return (ExtendedRole)NetworkedWeaving.GetInt(Ptr, 0); }
            set { NetworkedWeaving.SetInt(Ptr, 0, (int)value); }
        }

        [Networked]
        [NetworkedWeaved(1, 1)]
        public unsafe ExtendedRole Secondary
        {
            get { return (ExtendedRole)NetworkedWeaving.GetInt(Ptr, 1); }
            set { NetworkedWeaving.SetInt(Ptr, 1, (int)value); }
        }
    }

    [NetworkBehaviourWeaved(2)]
    public sealed class PlayerRoleState0 : PlayerRoleState { }

    [NetworkBehaviourWeaved(2)]
    public sealed class PlayerRoleState1 : PlayerRoleState { }

    [NetworkBehaviourWeaved(2)]
    public sealed class PlayerRoleState2 : PlayerRoleState { }

    [NetworkBehaviourWeaved(2)]
    public sealed class PlayerRoleState3 : PlayerRoleState { }

    [NetworkBehaviourWeaved(2)]
    public sealed class PlayerRoleState4 : PlayerRoleState { }

    [NetworkBehaviourWeaved(2)]
    public sealed class PlayerRoleState5 : PlayerRoleState { }

    [NetworkBehaviourWeaved(2)]
    public sealed class PlayerRoleState6 : PlayerRoleState { }

    [NetworkBehaviourWeaved(2)]
    public sealed class PlayerRoleState7 : PlayerRoleState { }

    [NetworkBehaviourWeaved(2)]
    public sealed class PlayerRoleState8 : PlayerRoleState { }

    [NetworkBehaviourWeaved(2)]
    public sealed class PlayerRoleState9 : PlayerRoleState { }

    [NetworkBehaviourWeaved(2)]
    public sealed class PlayerRoleState10 : PlayerRoleState { }

    [NetworkBehaviourWeaved(2)]
    public sealed class PlayerRoleState11 : PlayerRoleState { }
}
