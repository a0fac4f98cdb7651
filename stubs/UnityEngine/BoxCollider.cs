// Stand-in for Unity's BoxCollider: a box of the given size around the centre, relative to
// its transform's position.

namespace UnityEngine
{
    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1, 1, 1);
    }
}
