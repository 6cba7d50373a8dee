using Fusion;
using LycansMods.Shared;

namespace LycansMod.Chests;

/// <summary>
/// L'état des coffres, bit par bit dans un seul tableau d'entiers synchronisé (Ptr) :
/// un mot par coffre — bit 0 ouvert, bits 1-8 le loot de l'emplacement A (valeur+1, 0 = vide),
/// bits 9-16 le loot de l'emplacement B, bit 17 piégé.
/// </summary>
[NetworkBehaviourWeaved(MaxChests)]
public sealed class ChestState : NetworkBehaviour
{
    /// <summary>
    /// Must match the size given to NetworkBehaviourWeaved: one networked int per chest.
    /// </summary>
    public const int MaxChests = 32;
    public const int Slots = 2;

    /// <summary>
    /// Out-of-range indices read as 0 (closed, empty, not trapped), and writes to them are dropped.
    /// </summary>
    private unsafe int Word(int i) => i >= 0 && i < MaxChests ? NetworkedWeaving.GetInt(Ptr, i) : 0;
    private unsafe void SetWord(int i, int value) { if (i >= 0 && i < MaxChests) NetworkedWeaving.SetInt(Ptr, i, value); }

    public bool IsOpen(int i) => (Word(i) & 1) != 0;
    public void SetOpen(int i, bool open) => SetWord(i, open ? Word(i) | 1 : Word(i) & ~1);

    /// <summary>L'indice du loot (-1 = emplacement vide), partagé par tout le monde.</summary>
    public int Loot(int i, int slot)
    {
        int shift = 1 + slot * 8;
        // The loot is stored offset by one, so a stored 0 reads back as -1, meaning an empty slot.
        return ((Word(i) >> shift) & 255) - 1;
    }
    public void SetLoot(int i, int slot, int kind)
    {
        int shift = 1 + slot * 8;
        int mask = 255 << shift;
        // (kind + 1) & 255 makes -1 store as 0; kinds above 254 would wrap, which the 250 cap in
        // ScanKinds avoids.
        SetWord(i, (Word(i) & ~mask) | (((kind + 1) & 255) << shift));
    }
    public bool Trapped(int i) => (Word(i) & (1 << 17)) != 0;
    public void SetTrapped(int i, bool trapped) => SetWord(i, trapped ? Word(i) | (1 << 17) : Word(i) & ~(1 << 17));
    public void Clear()
    {
        for (int i = 0; i < MaxChests; i++) SetWord(i, 0);
    }
}
