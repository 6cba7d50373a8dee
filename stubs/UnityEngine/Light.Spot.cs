// Stand-in for Unity's Light: the spot cone's angle (kept, nothing is lit).
namespace UnityEngine
{
    public partial class Light
    {
        public float spotAngle { get; set; } = 30f;
    }
}
