namespace UnityEngine
{
    // Stand-in for Unity's Collider.
    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }
}
