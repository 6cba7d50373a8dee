/*
 * Keeps one round's saboteur state in 11 weaved network words, reached through Ptr by word index.
 * Portal levels fill words 0 to 7, so MaxPortals doubles as the index of the fire bit word,
 * MaxPortals + 1 holds trap bits and MaxPortals + 2 holds the cooldown time. Out-of-range indices
 * read as 0 or false, and writes to them are ignored.
 */
using Fusion;
using LycansMods.Shared;
using UnityEngine;

namespace LycansMod.Saboteur
{
    // Round state held in networked memory.  Word layout:
    //   0..7  portal level per slot
    //   8     burned-out fire bits
    //   9     armed trap bits
    //   10    cooldown end time
    [NetworkBehaviourWeaved( 11 )]
    public sealed class SaboteurState : NetworkBehaviour
    {
        public const int MaxPortals = 8;
        /// <summary>
        /// Capped at 32 because every fire flag must fit in one 32-bit int word.
        /// </summary>
        public const int MaxFires = 32;

        // --- Portals ---------------------------------------------------------
        // One int per portal slot.

        public unsafe int PortalLevel( int i )
        {
            // Without this check, slots 8 to 10 would read the fire, trap and cooldown words.
            if( i < 0 || i >= MaxPortals )
            {
                return 0;
            }

            return NetworkedWeaving.GetInt( Ptr, i );
        }

        public unsafe void SetPortalLevel( int i, int level )
        {
            if( i < 0 || i >= MaxPortals )
            {
                return;
            }

            NetworkedWeaving.SetInt( Ptr, i, level );
        }

        // --- Fires -----------------------------------------------------------
        // Bit i set = fire i has burned out.

        public unsafe bool FireOut( int i )
        {
            // The range check runs before the shift, because C# masks int shift counts to five
            // bits, so 1 << 32 would test bit 0.
            return i >= 0 && i < MaxFires &&
                ( NetworkedWeaving.GetInt( Ptr, MaxPortals ) & ( 1 << i ) ) != 0;
        }

        public unsafe void SetFireOut( int i, bool value )
        {
            if( i < 0 || i >= MaxFires )
            {
                return;
            }

            // Read-modify-write of one shared word: with bits 0b0101, setting fire 1 gives 0b0111,
            // and clearing fire 2 gives 0b0001.
            int bits = NetworkedWeaving.GetInt( Ptr, MaxPortals );

            NetworkedWeaving.SetInt( Ptr, MaxPortals,
                value ? ( bits | ( 1 << i ) ) : ( bits & ~( 1 << i ) ) );
        }

        // --- Armed traps and the shared cooldown -----------------------------

        public unsafe bool Armed( int i )
        {
            // Trap bits are limited to MaxPortals, so only the low 8 bits of this word are ever
            // set here.
            return i >= 0 && i < MaxPortals &&
                ( NetworkedWeaving.GetInt( Ptr, MaxPortals + 1 ) & ( 1 << i ) ) != 0;
        }

        // Bit i set = trap i armed.
        public unsafe int ArmedBits => NetworkedWeaving.GetInt( Ptr, MaxPortals + 1 );

        public unsafe void SetArmed( int i, bool value )
        {
            if( i < 0 || i >= MaxPortals )
            {
                return;
            }

            int bits = NetworkedWeaving.GetInt( Ptr, MaxPortals + 1 );

            NetworkedWeaving.SetInt( Ptr, MaxPortals + 1,
                value ? ( bits | ( 1 << i ) ) : ( bits & ~( 1 << i ) ) );
        }

        // Runner.SimulationTime at which the cooldown ends.
        public unsafe float ReadyAt
        {
            get => NetworkedWeaving.GetFloat( Ptr, MaxPortals + 2 );

            set => NetworkedWeaving.SetFloat( Ptr, MaxPortals + 2, value );
        }

        public float CooldownLeft
        {
            get
            {
                // Returns no cooldown while the behaviour has no runner.
                if( Runner == null )
                {
                    return 0f;
                }

                // With ReadyAt 30 and SimulationTime 27.5 this returns 2.5. Past 30, or after
                // Clear leaves ReadyAt at 0, it clamps to 0.
                return Mathf.Max( 0f, ReadyAt - Runner.SimulationTime );
            }
        }

        // Resets every stored word.
        public unsafe void Clear()
        {
            // Indices 0 to 10 cover all 11 weaved words. An int zero has the same bits as float 0,
            // so this also resets ReadyAt.
            for( int i = 0 ; i <= MaxPortals + 2 ; ++i )
            {
                NetworkedWeaving.SetInt( Ptr, i, 0 );
            }
        }
    }
}
