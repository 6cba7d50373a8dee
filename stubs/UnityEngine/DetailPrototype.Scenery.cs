// Stand-in for Unity's DetailPrototype: a new grass detail with Unity's default values (the scene's terrain uses it).
namespace UnityEngine
{
    public sealed partial class DetailPrototype
    {
        public DetailPrototype() { }
    }
}
