// Stand-in for the game's RoomCode: draws the code a hosted game is found by.
using System.Text;

public static partial class RoomCode
{
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static string Create(int length) => On.RoomCode.Run_Create(length, l => CreateCore(l));

    private static string CreateCore(int length)
    {
        var code = new StringBuilder();
        for (int i = 0; i < length; i++) code.Append(Alphabet[UnityEngine.Random.Range(0, Alphabet.Length)]);
        return code.ToString();
    }
}
