/*
 * Three networked words on a Fusion NetworkBehaviour hold the weather: an on/off flag, a profile
 * number and a type number, each read and written at its own fixed word offset.
 */
using Fusion;
using LycansMods.Shared;

namespace LycansMod.Weather;

// The weather shared over the network: three networked words, laid out by hand.
[NetworkBehaviourWeaved(3)]
public sealed class WeatherState : NetworkBehaviour
{
    [Networked]
    [NetworkedWeaved(0, 1)]
    public unsafe bool Enabled
    {
        get => NetworkedWeaving.GetBool(Ptr, 0);
        set => NetworkedWeaving.SetBool(Ptr, 0, value);
    }

    [Networked]
    [NetworkedWeaved(1, 1)]
    public unsafe int Profile
    {
        get => NetworkedWeaving.GetInt(Ptr, 1);
        set => NetworkedWeaving.SetInt(Ptr, 1, value);
    }

    /// <summary>
    /// Word offset 2 must stay below the 3 words weaved on the class.
    /// </summary>
    [Networked]
    [NetworkedWeaved(2, 1)]
    public unsafe int Type
    {
        get => NetworkedWeaving.GetInt(Ptr, 2);
        set => NetworkedWeaving.SetInt(Ptr, 2, value);
    }
}
