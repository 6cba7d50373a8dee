namespace LycansMods.Shared
{
    /// <summary>
    /// L'état réseau d'un NetworkBehaviour de mod, écrit à la main comme le ferait le weaver de
    /// Fusion : des mots de 4 octets à partir de <c>Ptr</c>, autant que
    /// <c>[NetworkBehaviourWeaved(n)]</c> en réserve. Chaque valeur occupe un mot : un int tel quel,
    /// un float par ses bits, un bool en 0 / 1.
    /// </summary>
    public static unsafe class NetworkedWeaving
    {
        public static int GetInt(int* ptr, int word) { return ptr[word]; }

        public static void SetInt(int* ptr, int word, int value) { ptr[word] = value; }

        public static float GetFloat(int* ptr, int word) { return *(float*)(ptr + word); }

        public static void SetFloat(int* ptr, int word, float value) { *(float*)(ptr + word) = value; }

        public static bool GetBool(int* ptr, int word) { return ptr[word] != 0; }

        public static void SetBool(int* ptr, int word, bool value) { ptr[word] = value ? 1 : 0; }
    }
}
