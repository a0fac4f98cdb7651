// Stand-in for Unity's Collider.

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }
}
