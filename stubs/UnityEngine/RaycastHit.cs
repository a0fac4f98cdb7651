namespace UnityEngine
{
    // Stand-in for Unity's RaycastHit.
    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
    }
}
