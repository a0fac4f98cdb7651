// Stand-in for Unity's Transform: a world position and rotation, and a parent.

namespace UnityEngine
{
    public sealed class Transform
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; }
        public Transform parent { get; set; }

        public bool IsChildOf(Transform parent)
        {
            // A transform counts as a child of itself, as in Unity.
            for (Transform t = this; t != null; t = t.parent)
                if (t == parent) return true;
            return false;
        }
    }
}
